/* Stand-in for Windows' ole32.dll: the running object table that CadRotHelper imports. The table
 * itself is written in C# (stubs/RunningObjectTable.cs); the stand-in CAD hands it in here. */
#include <stdint.h>

typedef struct Unknown Unknown;
typedef struct UnknownVtbl
{
    int32_t (*QueryInterface)(Unknown *self, const void *iid, void **object);
    uint32_t (*AddRef)(Unknown *self);
    uint32_t (*Release)(Unknown *self);
} UnknownVtbl;
struct Unknown
{
    const UnknownVtbl *vtbl;
};

static Unknown *table;

/* Called by the stand-in CAD once: the pointer is kept for the life of the process. */
void SetRunningObjectTable(Unknown *rot)
{
    rot->vtbl->AddRef(rot);
    table = rot;
}

int32_t GetRunningObjectTable(uint32_t reserved, Unknown **rot)
{
    *rot = table;
    if (table == 0)
        return (int32_t)0x80004005; /* E_FAIL: no CAD has registered yet */
    /* The caller owns the reference it is handed. */
    table->vtbl->AddRef(table);
    return 0;
}

/* The stand-in monikers need no bind context, so none is made. */
int32_t CreateBindCtx(uint32_t reserved, void **context)
{
    *context = 0;
    return 0;
}
