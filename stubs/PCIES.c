/*
 * Stand-in for the card vendor's native driver PCIES.dll, which can't be had here.
 * It is not the real driver: it keeps each card's register space and DMA memory in
 * process memory, so what is written is what is read back.
 * The cards in the tester come from the environment variable PCIES_CARDS, a
 * comma-separated list of card ID codes, e.g. 0x10000101,0x10000202.
 * Build: gcc -shared -fPIC -o stubs/PCIES.dll.so stubs/PCIES.c
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define MAX_CARDS 64
#define REGISTER_SPACE 0x10000u
#define DMA_SPACE 0x100000u

#define NO_ERROR 0
#define OFFSET_FAIL (-5)
#define BUFFER_SIZE_ZERO (-8)
#define DEVICE_NOT_EXIST (-24)
#define NO_DEVICE (-25)

static uint8_t *registers[MAX_CARDS];
static uint8_t *dma[MAX_CARDS];
static int opened[MAX_CARDS];

/* Opens the cards whose code is cardIDCode, or every card when all is set. */
static int init_cards(int all, uint32_t cardIDCode, uint32_t *busIDs, uint32_t *handles, uint32_t *count)
{
    const char *list = getenv("PCIES_CARDS");
    uint32_t found = 0;
    int i = 0;
    memset(opened, 0, sizeof(opened));
    while (list != NULL && *list != '\0' && i < MAX_CARDS)
    {
        char *end;
        uint32_t code = (uint32_t)strtoul(list, &end, 0);
        if (end == list)
        {
            break;
        }
        if (all || code == cardIDCode)
        {
            if (registers[i] == NULL)
            {
                registers[i] = calloc(REGISTER_SPACE, 1);
                dma[i] = calloc(DMA_SPACE, 1);
            }
            opened[i] = 1;
            busIDs[found] = (uint32_t)i;
            handles[found] = (uint32_t)i + 1;
            found++;
        }
        list = *end == ',' ? end + 1 : end;
        i++;
    }
    *count = found;
    return found == 0 ? NO_DEVICE : NO_ERROR;
}

/* Copies size[i] DWords between data[i] and the space of card handles[i], at a byte offset
   given as offsets[i], or as offsetLow[i] with offsetHigh[i] as its high half when there is one. */
static int transfer(int writing, int onDma, uint32_t *handles, uint32_t count, const uint64_t *offsets,
                    const uint32_t *offsetLow, const uint32_t *offsetHigh, uint32_t *size, uint32_t **data)
{
    uint64_t space = onDma ? DMA_SPACE : REGISTER_SPACE;
    uint32_t i;
    for (i = 0; i < count; i++)
    {
        uint32_t card = handles[i] - 1;
        uint64_t offset = offsets != NULL ? offsets[i] : offsetLow[i];
        uint64_t bytes = (uint64_t)size[i] * 4;
        uint8_t *memory;
        if (offsetHigh != NULL)
        {
            offset |= (uint64_t)offsetHigh[i] << 32;
        }
        if (card >= MAX_CARDS || !opened[card])
        {
            return DEVICE_NOT_EXIST;
        }
        if (size[i] == 0)
        {
            return BUFFER_SIZE_ZERO;
        }
        if (offset > space || bytes > space - offset)
        {
            return OFFSET_FAIL;
        }
        memory = (onDma ? dma[card] : registers[card]) + offset;
        if (writing)
        {
            memcpy(memory, data[i], bytes);
        }
        else
        {
            memcpy(data[i], memory, bytes);
        }
    }
    return NO_ERROR;
}

int MulPCIE_Init(uint32_t cardIDCode, uint32_t *busIDs, uint32_t *handles, uint32_t *count)
{
    return init_cards(0, cardIDCode, busIDs, handles, count);
}

int MulPCIE_Init_AllCard(uint32_t *busIDs, uint32_t *handles, uint32_t *count)
{
    return init_cards(1, 0, busIDs, handles, count);
}

int MulPCIE_Uninit(void)
{
    memset(opened, 0, sizeof(opened));
    return NO_ERROR;
}

int MulPCIE_RegisterWrite_DWord(uint32_t *handles, uint32_t count, uint32_t *offsets, uint32_t *size, uint32_t **data)
{
    return transfer(1, 0, handles, count, NULL, offsets, NULL, size, data);
}

int MulPCIE_RegisterRead_DWord(uint32_t *handles, uint32_t count, uint32_t *offsets, uint32_t *size, uint32_t **data)
{
    return transfer(0, 0, handles, count, NULL, offsets, NULL, size, data);
}

int MulPCIE_DMAWrite_Master_DWord(uint32_t *handles, uint32_t count, uint64_t *offsets, uint32_t *size, uint32_t **data)
{
    return transfer(1, 1, handles, count, offsets, NULL, NULL, size, data);
}

int MulPCIE_DMARead_Master_DWord(uint32_t *handles, uint32_t count, uint64_t *offsets, uint32_t *size, uint32_t **data)
{
    return transfer(0, 1, handles, count, offsets, NULL, NULL, size, data);
}

int MulPCIE_DMAWrite_Master_DWord_WIN32(uint32_t *handles, uint32_t count, uint32_t *offsetLow, uint32_t *offsetHigh,
                                        uint32_t *size, uint32_t **data)
{
    return transfer(1, 1, handles, count, NULL, offsetLow, offsetHigh, size, data);
}

int MulPCIE_DMARead_Master_DWord_WIN32(uint32_t *handles, uint32_t count, uint32_t *offsetLow, uint32_t *offsetHigh,
                                       uint32_t *size, uint32_t **data)
{
    return transfer(0, 1, handles, count, NULL, offsetLow, offsetHigh, size, data);
}
