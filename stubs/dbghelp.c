/*
 * Stand-in for dbghelp.dll, the Windows library whose functions DbgHelp.cs declares; these
 * machines lack it. It holds just the five functions that Helpers.GetSymbolFileInformation calls
 * and reads the ids from the file itself: the headers of a PE image, and the streams of an
 * MSF 7.0 PDB. The build compiles it with cc and puts it beside PSSymbolStore.dll as
 * dbghelp.dll.so, a name that .NET looks for when it loads "dbghelp.dll".
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;

/* the layout of DbgHelp.IMAGEHLP_MODULE64 */
typedef struct
{
    uint32_t SizeOfStruct;
    uint64_t BaseOfImage;
    uint32_t ImageSize;
    uint32_t TimeDateStamp;
    uint32_t CheckSum;
    uint32_t NumSyms;
    uint32_t SymType;
    char ModuleName[32];
    char ImageName[256];
    char LoadedImageName[256];
    char LoadedPdbName[256];
    uint32_t CVSig;
    char CVData[780];
    uint32_t PdbSig;
    uint8_t PdbSig70[16];
    uint32_t PdbAge;
    BOOL PdbUnmatched;
    BOOL DbgUnmatched;
    BOOL LineNumbers;
    BOOL GlobalSymbols;
    BOOL TypeInfo;
    BOOL SourceIndexed;
    BOOL Publics;
    uint32_t MachineType;
    uint32_t Reserved;
} IMAGEHLP_MODULE64;

_Static_assert(sizeof(IMAGEHLP_MODULE64) == 1680, "IMAGEHLP_MODULE64 must match the C# declaration");

/* a loaded module, kept per process handle */
typedef struct Module
{
    void *process;
    IMAGEHLP_MODULE64 info;
    struct Module *next;
} Module;

static Module *modules = NULL;

static const char MSF_MAGIC[32] = "Microsoft C/C++ MSF 7.00\r\n\x1a" "DS\0\0";

enum
{
    PDB_INFO_STREAM = 1,
    TPI_STREAM = 2,
    DBI_STREAM = 3,
    DBI_HEADER_SIZE = 64,
    MODULE_INFO_SIZE = 64
};

static uint16_t read16(const uint8_t *p)
{
    return (uint16_t)(p[0] | (p[1] << 8));
}

static uint32_t read32(const uint8_t *p)
{
    return (uint32_t)p[0] | ((uint32_t)p[1] << 8) | ((uint32_t)p[2] << 16) | ((uint32_t)p[3] << 24);
}

static BOOL read_at(FILE *file, long offset, void *buffer, size_t length)
{
    return fseek(file, offset, SEEK_SET) == 0 && fread(buffer, 1, length, file) == length;
}

/* Reads the blocks listed at blocks into one buffer of length bytes; NULL when it can't. */
static uint8_t *read_blocks(FILE *file, uint32_t blockSize, const uint8_t *blocks, uint32_t length)
{
    uint8_t *data = malloc(length ? length : 1);
    for (uint32_t done = 0; data != NULL && done < length; done += blockSize, blocks += 4)
    {
        uint32_t part = length - done < blockSize ? length - done : blockSize;
        if (!read_at(file, (long)read32(blocks) * blockSize, data + done, part))
        {
            free(data);
            data = NULL;
        }
    }
    return data;
}

static BOOL load_pe(FILE *file, uint64_t base, IMAGEHLP_MODULE64 *info)
{
    uint8_t dos[64];
    uint8_t headers[4 + 20 + 68];
    if (!read_at(file, 0, dos, sizeof(dos)) || dos[0] != 'M' || dos[1] != 'Z'
        || !read_at(file, (long)read32(dos + 0x3c), headers, sizeof(headers))
        || memcmp(headers, "PE\0\0", 4) != 0)
    {
        return 0;
    }

    const uint8_t *coff = headers + 4;
    const uint8_t *optional = coff + 20;
    uint16_t magic = read16(optional);
    if (magic != 0x10b && magic != 0x20b)
    {
        return 0;
    }

    uint64_t imageBase = magic == 0x20b
        ? (uint64_t)read32(optional + 24) | ((uint64_t)read32(optional + 28) << 32)
        : read32(optional + 28);
    info->BaseOfImage = base != 0 ? base : imageBase;
    info->MachineType = read16(coff);
    info->TimeDateStamp = read32(coff + 4);
    info->ImageSize = read32(optional + 56);
    info->CheckSum = read32(optional + 64);
    return 1;
}

static BOOL load_pdb(FILE *file, uint64_t base, uint32_t size, IMAGEHLP_MODULE64 *info)
{
    uint8_t super[56];
    if (!read_at(file, 0, super, sizeof(super)) || memcmp(super, MSF_MAGIC, sizeof(MSF_MAGIC)) != 0)
    {
        return 0;
    }

    uint32_t blockSize = read32(super + 32);
    uint32_t directorySize = read32(super + 44);
    if (blockSize == 0)
    {
        return 0;
    }

    /* the block map, which begins at its block, lists the blocks of the stream directory */
    uint32_t mapSize = (directorySize + blockSize - 1) / blockSize * 4;
    uint8_t *map = malloc(mapSize ? mapSize : 1);
    uint8_t *directory = NULL;
    if (map != NULL && read_at(file, (long)read32(super + 52) * blockSize, map, mapSize))
    {
        directory = read_blocks(file, blockSize, map, directorySize);
    }
    free(map);
    if (directory == NULL || directorySize < 4)
    {
        free(directory);
        return 0;
    }

    /* the directory: the stream count, each stream's size, then each stream's blocks */
    uint32_t streamCount = read32(directory);
    uint8_t *streams[4] = { NULL, NULL, NULL, NULL };
    uint32_t sizes[4] = { 0, 0, 0, 0 };
    uint64_t blockList = 4 + (uint64_t)streamCount * 4;
    for (uint32_t stream = 0; stream < streamCount && stream <= DBI_STREAM && blockList <= directorySize; stream++)
    {
        uint32_t streamSize = read32(directory + 4 + stream * 4);
        if (streamSize == 0xffffffff)
        {
            streamSize = 0;
        }
        uint32_t blocks = (streamSize + blockSize - 1) / blockSize;
        if (blockList + (uint64_t)blocks * 4 > directorySize)
        {
            break;
        }
        sizes[stream] = streamSize;
        streams[stream] = read_blocks(file, blockSize, directory + blockList, streamSize);
        blockList += (uint64_t)blocks * 4;
    }
    free(directory);

    /* the PDB info stream: version, signature, age, GUID */
    BOOL loaded = streams[PDB_INFO_STREAM] != NULL && sizes[PDB_INFO_STREAM] >= 28;
    if (loaded)
    {
        info->BaseOfImage = base;
        info->ImageSize = size;
        info->PdbSig = read32(streams[PDB_INFO_STREAM] + 4);
        info->PdbAge = read32(streams[PDB_INFO_STREAM] + 8);
        memcpy(info->PdbSig70, streams[PDB_INFO_STREAM] + 12, 16);
    }

    /* the TPI header: types run from TypeIndexBegin up to TypeIndexEnd */
    if (streams[TPI_STREAM] != NULL && sizes[TPI_STREAM] >= 16)
    {
        info->TypeInfo = read32(streams[TPI_STREAM] + 12) > read32(streams[TPI_STREAM] + 8);
    }

    /* the DBI module list: each module's C11 and C13 line information sizes */
    if (streams[DBI_STREAM] != NULL && sizes[DBI_STREAM] >= DBI_HEADER_SIZE)
    {
        const uint8_t *dbi = streams[DBI_STREAM];
        uint64_t end = DBI_HEADER_SIZE + (uint64_t)read32(dbi + 24);
        uint64_t offset = DBI_HEADER_SIZE;
        if (end > sizes[DBI_STREAM])
        {
            end = sizes[DBI_STREAM];
        }
        while (offset + MODULE_INFO_SIZE <= end && !info->LineNumbers)
        {
            const uint8_t *module = dbi + offset;
            info->LineNumbers = read32(module + 40) != 0 || read32(module + 44) != 0;

            /* the module and object names follow, then padding to four bytes */
            offset += MODULE_INFO_SIZE;
            for (int names = 0; names < 2 && offset < end; offset++)
            {
                names += dbi[offset] == 0;
            }
            offset = (offset + 3) & ~(uint64_t)3;
        }
    }

    for (int stream = 0; stream <= DBI_STREAM; stream++)
    {
        free(streams[stream]);
    }
    return loaded;
}

BOOL SymInitialize(void *hProcess, const char *UserSearchPath, BOOL fInvadeProcess)
{
    return 1;
}

uint64_t SymLoadModule64(void *hProcess, void *hFile, const char *ImageName, const char *ModuleName, uint64_t BaseOfDll, uint32_t SizeOfDll)
{
    FILE *file = ImageName != NULL ? fopen(ImageName, "rb") : NULL;
    Module *module = calloc(1, sizeof(Module));
    if (file == NULL || module == NULL
        || !(load_pe(file, BaseOfDll, &module->info) || load_pdb(file, BaseOfDll, SizeOfDll, &module->info)))
    {
        if (file != NULL)
        {
            fclose(file);
        }
        free(module);
        return 0;
    }
    fclose(file);

    module->process = hProcess;
    module->info.SizeOfStruct = sizeof(IMAGEHLP_MODULE64);
    module->next = modules;
    modules = module;
    return module->info.BaseOfImage;
}

BOOL SymGetModuleInfo64(void *hProcess, uint64_t qwAddr, IMAGEHLP_MODULE64 *ModuleInfo)
{
    for (Module *module = modules; module != NULL; module = module->next)
    {
        if (module->process == hProcess && qwAddr >= module->info.BaseOfImage
            && qwAddr - module->info.BaseOfImage < (module->info.ImageSize ? module->info.ImageSize : 1))
        {
            *ModuleInfo = module->info;
            return 1;
        }
    }
    return 0;
}

/* Drops the modules of the process that are loaded at BaseOfDll, or all of them when all is set. */
static BOOL unload(void *hProcess, uint64_t BaseOfDll, BOOL all)
{
    BOOL found = 0;
    for (Module **link = &modules; *link != NULL;)
    {
        Module *module = *link;
        if (module->process == hProcess && (all || module->info.BaseOfImage == BaseOfDll))
        {
            *link = module->next;
            free(module);
            found = 1;
        }
        else
        {
            link = &module->next;
        }
    }
    return found;
}

BOOL SymUnloadModule64(void *hProcess, uint64_t BaseOfDll)
{
    return unload(hProcess, BaseOfDll, 0);
}

BOOL SymCleanup(void *hProcess)
{
    unload(hProcess, 0, 1);
    return 1;
}
