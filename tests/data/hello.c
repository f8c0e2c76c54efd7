struct point
{
    int x;
    int y;
};

int start(void)
{
    struct point p = { 1, 2 };
    return p.x + p.y;
}
