/* Stand-in for FTDI's D2XX driver (FTD2XX.dll) and the USB boards on its bus, so the
   project runs where neither exists. Only the calls that FTDI_MM232 declares are here.
   Each attached board is a text file in the folder that FTD2XX_BOARDS names: the file's
   name is the board's serial number, its lines are key=value (numbers in hex, volts in
   decimal). The board is read from its file on every call and written back when changed.
     description=BRATADOR TOP16DIO   USB description, what the scans match
     manufacturer=, manufacturerid=  EEPROM strings
     eeprom=HEX                      the EEPROM program-data block, string pointers zero
     pins=, bitmask=, bitmode=       bit-bang pin byte, output pins, mode
     inputs=, outputs=               TOP16 input and output bytes
     pwmD=, analogN=, voltsN=, countN=  TOP16 duty of output D, count, volts, counter of input N
   Build: gcc -shared -fPIC -o libFTD2XX.dll.so ftd2xx.c */
#include <ctype.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <dirent.h>

#define FT_OK 0
#define FT_INVALID_HANDLE 1
#define FT_DEVICE_NOT_FOUND 2
#define FT_IO_ERROR 4
#define FT_INSUFFICIENT_RESOURCES 5
#define FT_INVALID_PARAMETER 6

typedef struct {
    unsigned int Signature1, Signature2, Version;
    unsigned short VendorId, ProductId;
    char *Manufacturer, *ManufacturerId, *Description, *SerialNumber;
    unsigned char rest[56]; /* MaxPower .. RIsVCP, as Marshal lays them out */
} program_data;

typedef struct {
    char serial[64], desc[64], mfr[64], mfrid[64], eeprom[2 * sizeof(program_data) + 1];
    unsigned pins, bitmask, bitmode, inputs, outputs, pwm[16], analog[16], count[16];
    double volts[16];
} board;

typedef struct { int open, incmd, cmdlen, replylen; char serial[64], cmd[16], reply[256]; } port;

static port ports[64];
static char listed[64][64];
static unsigned nlisted;

static const char *folder(void)
{
    const char *dir = getenv("FTD2XX_BOARDS");
    return dir ? dir : ".";
}

static void path(char *p, const char *serial)
{
    snprintf(p, 512, "%s/%s", folder(), serial);
}

static int load(const char *serial, board *b)
{
    char p[512], line[600];
    path(p, serial);
    FILE *f = fopen(p, "r");
    if (!f) return 0;
    memset(b, 0, sizeof *b);
    snprintf(b->serial, sizeof b->serial, "%s", serial);
    while (fgets(line, sizeof line, f)) {
        char *v = strchr(line, '=');
        if (!v) continue;
        *v++ = 0;
        v[strcspn(v, "\r\n")] = 0;
        unsigned x = strtoul(v, 0, 16), i = strtoul(line + strcspn(line, "0123456789ABCDEF"), 0, 16) & 15;
        if (!strcmp(line, "description")) snprintf(b->desc, sizeof b->desc, "%s", v);
        else if (!strcmp(line, "manufacturer")) snprintf(b->mfr, sizeof b->mfr, "%s", v);
        else if (!strcmp(line, "manufacturerid")) snprintf(b->mfrid, sizeof b->mfrid, "%s", v);
        else if (!strcmp(line, "eeprom")) snprintf(b->eeprom, sizeof b->eeprom, "%s", v);
        else if (!strcmp(line, "pins")) b->pins = x;
        else if (!strcmp(line, "bitmask")) b->bitmask = x;
        else if (!strcmp(line, "bitmode")) b->bitmode = x;
        else if (!strcmp(line, "inputs")) b->inputs = x;
        else if (!strcmp(line, "outputs")) b->outputs = x;
        else if (!strncmp(line, "pwm", 3)) b->pwm[i] = x;
        else if (!strncmp(line, "analog", 6)) b->analog[i] = x;
        else if (!strncmp(line, "count", 5)) b->count[i] = x;
        else if (!strncmp(line, "volts", 5)) b->volts[i] = strtod(v, 0);
    }
    fclose(f);
    return 1;
}

static void save(const board *b)
{
    char p[512];
    path(p, b->serial);
    FILE *f = fopen(p, "w");
    if (!f) return;
    fprintf(f, "description=%s\nmanufacturer=%s\nmanufacturerid=%s\neeprom=%s\n", b->desc, b->mfr, b->mfrid, b->eeprom);
    fprintf(f, "pins=%02X\nbitmask=%02X\nbitmode=%02X\ninputs=%02X\noutputs=%02X\n",
            b->pins, b->bitmask, b->bitmode, b->inputs, b->outputs);
    for (int i = 0; i < 16; i++) {
        if (b->pwm[i]) fprintf(f, "pwm%X=%02X\n", i, b->pwm[i]);
        if (b->analog[i]) fprintf(f, "analog%X=%04X\n", i, b->analog[i]);
        if (b->count[i]) fprintf(f, "count%X=%04X\n", i, b->count[i]);
        if (b->volts[i]) fprintf(f, "volts%X=%.4f\n", i, b->volts[i]);
    }
    fclose(f);
}

/* The open port behind a handle, with its board read afresh from the board's file. */
static port *get(unsigned h, board *b)
{
    if (h < 1 || h > 64 || !ports[h - 1].open) return 0;
    return load(ports[h - 1].serial, b) ? &ports[h - 1] : 0;
}

/* The port settings are taken as they come: FT_OK for the handle of an attached board. */
static unsigned attached(unsigned h)
{
    board b;
    return get(h, &b) ? FT_OK : FT_INVALID_HANDLE;
}

static int notdot(const struct dirent *e) { return e->d_name[0] != '.'; }

unsigned FT_ListDevices(void *arg1, void *arg2, unsigned flags)
{
    struct dirent **names;
    if (!(flags & 0x80000000u)) return FT_INVALID_PARAMETER;
    int n = scandir(folder(), &names, notdot, alphasort);
    nlisted = 0;
    for (int i = 0; i < n; i++) {
        if (nlisted < 64) snprintf(listed[nlisted++], 64, "%s", names[i]->d_name);
        free(names[i]);
    }
    if (n >= 0) free(names);
    *(unsigned *)arg1 = nlisted;
    return FT_OK;
}

unsigned FT_CreateDeviceInfoList(unsigned *num)
{
    return FT_ListDevices(num, 0, 0x80000000u);
}

unsigned FT_GetDeviceInfoDetail(unsigned i, unsigned *flags, unsigned *type, unsigned *id,
                                unsigned *locid, char *serial, char *desc, unsigned *handle)
{
    board b;
    if (i >= nlisted || !load(listed[i], &b)) return FT_DEVICE_NOT_FOUND;
    *flags = 0, *type = 5, *id = 0x04036001, *locid = i + 1, *handle = 0;
    strcpy(serial, b.serial);
    strcpy(desc, b.desc);
    return FT_OK;
}

unsigned FT_OpenEx(const char *serial, unsigned flags, unsigned *handle)
{
    board b;
    if (flags != 1 || !load(serial, &b)) return FT_DEVICE_NOT_FOUND;
    for (unsigned i = 0; i < 64; i++)
        if (!ports[i].open) {
            memset(&ports[i], 0, sizeof ports[i]);
            ports[i].open = 1;
            snprintf(ports[i].serial, sizeof ports[i].serial, "%s", serial);
            *handle = i + 1;
            return FT_OK;
        }
    return FT_INSUFFICIENT_RESOURCES;
}

unsigned FT_Close(unsigned h)
{
    if (h < 1 || h > 64 || !ports[h - 1].open) return FT_INVALID_HANDLE;
    ports[h - 1].open = 0;
    return FT_OK;
}

unsigned FT_SetBitMode(unsigned h, unsigned char mask, unsigned char mode)
{
    board b;
    if (!get(h, &b)) return FT_INVALID_HANDLE;
    b.bitmask = mask, b.bitmode = mode;
    save(&b);
    return FT_OK;
}

unsigned FT_GetBitMode(unsigned h, unsigned char *pins)
{
    board b;
    if (!get(h, &b)) return FT_INVALID_HANDLE;
    *pins = b.pins;
    return FT_OK;
}

static void reply(port *p, const char *fmt, ...)
{
    va_list a;
    va_start(a, fmt);
    int n = vsnprintf(p->reply + p->replylen, sizeof p->reply - p->replylen, fmt, a);
    va_end(a);
    if (n > 0 && p->replylen + n < (int)sizeof p->reply) p->replylen += n;
}

/* One serial command of a TOP16 board, the text between '#' and '\r'. In #VVMM the outputs
   under mask MM take the bits of VV. */
static void command(port *p, board *b)
{
    char *c = p->cmd;
    unsigned d = strtoul((char[]){c[1], 0}, 0, 16), x = strtoul(c + 2, 0, 16);
    if (p->cmdlen == 4 && isxdigit(c[0]) && isxdigit(c[1])) {
        unsigned v = strtoul((char[]){c[0], c[1], 0}, 0, 16);
        b->outputs = (b->outputs & ~x) | (v & x);
        save(b);
        reply(p, ">%02X%02X\r", b->inputs, b->outputs);
    } else if (p->cmdlen == 4 && !strcmp(c, "SSSS"))
        reply(p, ">%02X%02X\r", b->inputs, b->outputs);
    else if (p->cmdlen == 4 && c[0] == 'P') {
        b->pwm[d] = x;
        save(b);
        reply(p, ">%02X\r", x);
    } else if (p->cmdlen == 2 && c[0] >= 'T' && c[0] <= 'Z')
        reply(p, ">%04X\r", b->analog[d]);
    else if (p->cmdlen == 2 && c[0] == 'z')
        reply(p, ">%8.4f\r", b->volts[d]);
    else if (p->cmdlen == 2 && c[0] == 'I')
        reply(p, ">%04X\r", b->count[d]);
}

unsigned FT_Write(unsigned h, const unsigned char *buf, unsigned n, unsigned *written)
{
    board b;
    port *p = get(h, &b);
    if (!p) return FT_INVALID_HANDLE;
    for (unsigned i = 0; i < n; i++) {
        if (b.bitmode) {
            b.pins = (b.pins & ~b.bitmask) | (buf[i] & b.bitmask);
            save(&b);
        } else if (buf[i] == '#')
            p->incmd = 1, p->cmdlen = 0;
        else if (p->incmd && buf[i] == '\r') {
            p->incmd = 0;
            p->cmd[p->cmdlen] = 0;
            command(p, &b);
        } else if (p->incmd && p->cmdlen < (int)sizeof p->cmd - 1)
            p->cmd[p->cmdlen++] = buf[i];
    }
    *written = n;
    return FT_OK;
}

unsigned FT_Read(unsigned h, unsigned char *buf, unsigned n, unsigned *got)
{
    board b;
    port *p = get(h, &b);
    if (!p) return FT_INVALID_HANDLE;
    if (b.bitmode) {
        for (unsigned i = 0; i < n; i++) buf[i] = b.pins;
        *got = n;
        return FT_OK;
    }
    *got = n < (unsigned)p->replylen ? n : (unsigned)p->replylen;
    memcpy(buf, p->reply, *got);
    p->replylen -= *got;
    memmove(p->reply, p->reply + *got, p->replylen);
    return FT_OK;
}

unsigned FT_Purge(unsigned h, unsigned mask)
{
    board b;
    port *p = get(h, &b);
    if (!p) return FT_INVALID_HANDLE;
    if (mask & 1) p->replylen = 0;
    if (mask & 2) p->incmd = 0;
    return FT_OK;
}

unsigned FT_SetFlowControl(unsigned h, unsigned short flow, unsigned char xon, unsigned char xoff)
{
    return attached(h);
}

unsigned FT_SetDataCharacteristics(unsigned h, unsigned char bits, unsigned char stop, unsigned char parity)
{
    return attached(h);
}

unsigned FT_SetBaudRate(unsigned h, unsigned baud)
{
    return attached(h);
}

unsigned FT_SetTimeouts(unsigned h, unsigned rd, unsigned wr)
{
    return attached(h);
}

/* The EEPROM: the block's fields from eeprom=, its strings from the board's own lines. */
unsigned FT_EE_ReadEx(unsigned h, program_data *d, char *mfr, char *mfrid, char *desc, char *serial)
{
    board b;
    program_data stored = {0};
    if (!get(h, &b)) return FT_INVALID_HANDLE;
    for (size_t i = 0; i < sizeof stored && b.eeprom[2 * i] && b.eeprom[2 * i + 1]; i++)
        ((unsigned char *)&stored)[i] = strtoul((char[]){b.eeprom[2 * i], b.eeprom[2 * i + 1], 0}, 0, 16);
    stored.Manufacturer = d->Manufacturer, stored.ManufacturerId = d->ManufacturerId;
    stored.Description = d->Description, stored.SerialNumber = d->SerialNumber;
    *d = stored;
    strcpy(d->Manufacturer, b.mfr), strcpy(mfr, b.mfr);
    strcpy(d->ManufacturerId, b.mfrid), strcpy(mfrid, b.mfrid);
    strcpy(d->Description, b.desc), strcpy(desc, b.desc);
    strcpy(d->SerialNumber, b.serial), strcpy(serial, b.serial);
    return FT_OK;
}

unsigned FT_EE_ProgramEx(unsigned h, program_data *d, char *mfr, char *mfrid, char *desc, char *serial)
{
    board b;
    port *p = get(h, &b);
    program_data stored = *d;
    if (!p) return FT_INVALID_HANDLE;
    stored.Manufacturer = stored.ManufacturerId = stored.Description = stored.SerialNumber = 0;
    for (size_t i = 0; i < sizeof stored; i++)
        sprintf(b.eeprom + 2 * i, "%02X", ((unsigned char *)&stored)[i]);
    snprintf(b.mfr, sizeof b.mfr, "%s", mfr);
    snprintf(b.mfrid, sizeof b.mfrid, "%s", mfrid);
    snprintf(b.desc, sizeof b.desc, "%s", desc);
    save(&b);
    if (*serial && strcmp(serial, b.serial)) {
        char from[512], to[512];
        path(from, b.serial), path(to, serial);
        if (rename(from, to)) return FT_IO_ERROR;
        snprintf(p->serial, sizeof p->serial, "%s", serial);
    }
    return FT_OK;
}

/* The board re-enumerates from its file on every call, so a cycle has nothing left to do. */
unsigned FT_CyclePort(unsigned h)
{
    return attached(h);
}
