/* Stand-in for kernel32's dynamic function tables (RtlAddFunctionTable, RtlLookupFunctionEntry):
   the stand-in host registers each game method's native code block here, as a JIT registers the
   code it emits, and the lookup answers from those tables. Built by stubs/Stubs.csproj. */
#include <stdint.h>

/* x64 RUNTIME_FUNCTION: begin and end offsets relative to the table's base address. */
typedef struct { uint32_t begin, end, unwind; } RuntimeFunction;

static struct { RuntimeFunction *entries; uint32_t count; uint64_t base; } tables[4096];
static uint32_t used;

/* Callers serialise registrations; a table is filled in before it is counted, so a lookup
   running alongside sees it whole or not at all. */
unsigned char RtlAddFunctionTable(RuntimeFunction *entries, uint32_t count, uint64_t base)
{
    if (used == sizeof tables / sizeof tables[0]) return 0;
    tables[used].entries = entries;
    tables[used].count = count;
    tables[used].base = base;
    __atomic_store_n(&used, used + 1, __ATOMIC_RELEASE);
    return 1;
}

/* The entry whose function holds controlPc, with its table's base; zero outside every one. */
RuntimeFunction *RtlLookupFunctionEntry(uint64_t controlPc, uint64_t *imageBase, void *historyTable)
{
    (void)historyTable;
    uint32_t n = __atomic_load_n(&used, __ATOMIC_ACQUIRE);
    for (uint32_t t = 0; t < n; t++)
        for (uint32_t i = 0; i < tables[t].count; i++)
        {
            RuntimeFunction *f = &tables[t].entries[i];
            if (controlPc >= tables[t].base + f->begin && controlPc < tables[t].base + f->end)
            {
                *imageBase = tables[t].base;
                return f;
            }
        }
    return 0;
}
