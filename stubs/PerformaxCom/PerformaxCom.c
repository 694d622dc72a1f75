/*
 * Stand-in for Arcus's PerformaxCom.dll USB driver and the PMX-2ED-SA controller behind it.
 * Not Arcus code: a plain simulation written from what src/ sends and reads, so that the library
 * runs on a machine with no Windows driver and no controller on USB.
 *
 * Devices: the names in PERFORMAX_DEVICES (comma-separated), one default device when it is unset;
 * set but empty, the driver finds none, as when it cannot reach USB.
 * Each axis travels between a limit switch at each end, with a home sensor a little inside the - limit,
 * and starts between them. Motion runs in real time at the set speed (no acceleration model).
 */
#include <math.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAX_DEVICES 8
#define LIMIT 20000.0           /* the limit switches stand at -LIMIT and +LIMIT steps */
#define HOME (-LIMIT + 1000.0)  /* the home sensor */

typedef struct
{
    double pos, end, speed;     /* stage position, where the motion stops, steps/s */
    int dir, homing;            /* dir: 0 stopped, 1 moving +, -1 moving - */
    long offset;                /* position counter less stage position */
} Axis;

typedef struct
{
    int used, open, inc, eo, dout;
    long lspd[3], hspd[3];      /* X, Y, and without axis (I, J+-, HL+) */
    double last;
    Axis ax[2];
} Device;

static Device devices[MAX_DEVICES];
static char names[MAX_DEVICES][64];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static int count(void)
{
    const char *env = getenv("PERFORMAX_DEVICES");
    char list[512], *save;
    int n = 0;
    snprintf(list, sizeof list, "%s", env ? env : "PMX2EDSA01");
    for (char *s = strtok_r(list, ",", &save); s && n < MAX_DEVICES; s = strtok_r(NULL, ",", &save))
    {
        snprintf(names[n++], sizeof names[0], "%s", s);
    }
    return n;
}

static Device *device(void *handle)
{
    long k = (long)handle - 1;
    return k >= 0 && k < MAX_DEVICES && devices[k].open ? &devices[k] : NULL;
}

/* 0 X, 1 Y, 2 both or no axis; -1 when cmd is not prefix followed by an axis */
static int match(const char *cmd, const char *prefix)
{
    size_t n = strlen(prefix);
    if (strncmp(cmd, prefix, n))
    {
        return -1;
    }
    cmd += n;
    return !*cmd ? 2 : !strcmp(cmd, "X") ? 0 : !strcmp(cmd, "Y") ? 1 : -1;
}

static int busy(Device *d, int i, char *out)
{
    if (i == 2 ? d->ax[0].dir || d->ax[1].dir : d->ax[i].dir)
    {
        strcpy(out, "?Moving");
        return 1;
    }
    return 0;
}

/* Starts axis i (2: both) towards end, or towards the home sensor when homing */
static void start(Device *d, int i, double end, double speed, int homing)
{
    for (int k = 0; k < 2; k++)
    {
        if (i == k || i == 2)
        {
            Axis *a = &d->ax[k];
            double e = homing ? (a->pos <= HOME ? HOME : LIMIT) : end;
            a->end = e > LIMIT ? LIMIT : e < -LIMIT ? -LIMIT : e;
            a->dir = (a->end > a->pos) - (a->end < a->pos);
            a->speed = speed;
            a->homing = homing && a->dir;
        }
    }
}

static void advance(Axis *a, double dt)
{
    if (a->dir)
    {
        a->pos += a->dir * a->speed * dt;
        if ((a->pos - a->end) * a->dir >= 0)
        {
            a->pos = a->end;
            a->dir = a->homing = 0;
        }
    }
}

/* Where a move command of n steps on axis k ends, as stage position */
static double target(Device *d, int k, long n)
{
    return d->inc ? d->ax[k].pos + n : n - d->ax[k].offset;
}

static void answer(Device *d, const char *name, const char *cmd, char *out)
{
    char key[64], c;
    const char *eq = strchr(cmd, '=');
    long v = eq ? atol(eq + 1) : 0, x, y;
    int i, dir = 0;
    size_t n;
    Axis *a = d->ax;
    snprintf(key, sizeof key, "%.*s", eq ? (int)(eq - cmd) : 63, cmd);
    n = strlen(key);
    if (!eq && n > 1 && (key[n - 1] == '+' || key[n - 1] == '-'))
    {
        dir = key[n - 1] == '+' ? 1 : -1;
        key[n - 1] = 0;
    }
    strcpy(out, "OK");
    if (dir && (i = match(key, "J")) >= 0)
    {
        if (!busy(d, i, out))
        {
            start(d, i, dir * LIMIT, d->hspd[i], 0);
        }
    }
    else if (dir > 0 && (i = match(key, "HL")) >= 0)
    {
        if (!busy(d, i, out))
        {
            start(d, i, 0, d->lspd[i], 1);
        }
    }
    else if (dir)
    {
        snprintf(out, 64, "?%s", cmd);
    }
    else if (!eq && (!strcmp(key, "ABS") || !strcmp(key, "INC")))
    {
        d->inc = key[0] == 'I';
    }
    else if (!eq && !strcmp(key, "DN"))
    {
        snprintf(out, 64, "%s", name);
    }
    else if (!eq && !strcmp(key, "ID"))
    {
        strcpy(out, "PMX-2ED-SA");
    }
    else if (!eq && !strcmp(key, "VER"))
    {
        strcpy(out, "1.00");
    }
    else if (!eq && !strcmp(key, "MM"))
    {
        strcpy(out, d->inc ? "INC" : "ABS");
    }
    else if (!eq && (i = match(key, "ABORT")) >= 0)
    {
        for (int k = 0; k < 2; k++)
        {
            if (i == k || i == 2)
            {
                a[k].dir = a[k].homing = 0;
            }
        }
    }
    else if ((i = match(key, "P")) >= 0 && i < 2)
    {
        if (eq)
        {
            a[i].offset = v - lround(a[i].pos);
        }
        else
        {
            sprintf(out, "%ld", lround(a[i].pos) + a[i].offset);
        }
    }
    else if (!eq && (i = match(key, "PS")) >= 0 && i < 2)
    {
        sprintf(out, "%ld", a[i].dir ? lround(a[i].speed) : 0);
    }
    else if (!eq && (i = match(key, "MST")) >= 0 && i < 2)
    {
        sprintf(out, "%d", (a[i].dir > 0) | (a[i].dir < 0) << 1 | a[i].homing << 2 | (a[i].pos >= LIMIT) << 4
            | (a[i].pos <= -LIMIT) << 5 | (fabs(a[i].pos - HOME) < 0.5) << 6);
    }
    else if ((key[0] == 'E' || key[0] == 'D') && key[1] == 'O' && (key[2] == '1' || key[2] == '2') && !key[3])
    {
        int *o = key[0] == 'E' ? &d->eo : &d->dout, bit = key[2] - '0';
        if (eq)
        {
            *o = v ? *o | bit : *o & ~bit;
        }
        else
        {
            sprintf(out, "%d", (*o & bit) != 0);
        }
    }
    else if (eq && !strcmp(key, "EO"))
    {
        d->eo = v & 3;
    }
    else if (eq && (i = match(key, "LSPD")) >= 0)
    {
        d->lspd[i] = v;
    }
    else if (eq && (i = match(key, "HSPD")) >= 0)
    {
        d->hspd[i] = v;
    }
    else if (eq && (i = match(key, "SSPD")) >= 0 && i < 2)
    {
        a[i].speed = a[i].dir ? v : a[i].speed;
    }
    else if ((eq && (match(key, "ACC") >= 0 || match(key, "DEC") >= 0 || ((i = match(key, "SSPDM")) >= 0 && i < 2)))
        || (!eq && (i = match(key, "CLR")) >= 0 && i < 2))
    {
        /* accepted: no acceleration model, no driver alarm to clear */
    }
    else if (!eq && (key[0] == 'X' || key[0] == 'Y') && sscanf(key + 1, "%ld%c", &x, &c) == 1)
    {
        i = key[0] == 'Y';
        if (!busy(d, i, out))
        {
            start(d, i, target(d, i, x), d->hspd[i], 0);
        }
    }
    else if (!eq && sscanf(key, "I%ld:%ld%c", &x, &y, &c) == 2)
    {
        if (!busy(d, 2, out))
        {
            double ex = target(d, 0, x), ey = target(d, 1, y);
            double t = fmax(fabs(ex - a[0].pos), fabs(ey - a[1].pos)) / d->hspd[2];
            start(d, 0, ex, fabs(ex - a[0].pos) / t, 0);
            start(d, 1, ey, fabs(ey - a[1].pos) / t, 0);
        }
    }
    else
    {
        snprintf(out, 64, "?%s", cmd);
    }
}

int fnPerformaxComGetNumDevices(unsigned int *numDevices)
{
    pthread_mutex_lock(&lock);
    *numDevices = count();
    pthread_mutex_unlock(&lock);
    return *numDevices > 0;
}

int fnPerformaxComGetProductString(unsigned int deviceNum, char *deviceString, unsigned int flags)
{
    pthread_mutex_lock(&lock);
    int found = deviceNum < (unsigned int)count();
    if (found)
    {
        snprintf(deviceString, 64, "%s", names[deviceNum]);
    }
    pthread_mutex_unlock(&lock);
    return found;
}

int fnPerformaxComOpen(unsigned int deviceNum, void **handle)
{
    pthread_mutex_lock(&lock);
    int found = deviceNum < (unsigned int)count();
    if (found)
    {
        Device *d = &devices[deviceNum];
        if (!d->used)
        {
            for (int k = 0; k < 3; k++)
            {
                d->lspd[k] = 100;
                d->hspd[k] = 1000;
            }
            d->last = now();
            d->used = 1;
        }
        d->open = 1;
        *handle = (void *)(long)(deviceNum + 1);
    }
    pthread_mutex_unlock(&lock);
    return found;
}

int fnPerformaxComClose(void *handle)
{
    pthread_mutex_lock(&lock);
    Device *d = device(handle);
    if (d)
    {
        d->open = 0;
    }
    pthread_mutex_unlock(&lock);
    return d != NULL;
}

int fnPerformaxComFlush(void *handle)
{
    return device(handle) != NULL;
}

int fnPerformaxComSendRecv(void *handle, const char *write, unsigned int toWrite, unsigned int toRead, char *read)
{
    char cmd[65] = {0}, out[64];
    pthread_mutex_lock(&lock);
    Device *d = device(handle);
    if (d)
    {
        double t = now();
        advance(&d->ax[0], t - d->last);
        advance(&d->ax[1], t - d->last);
        d->last = t;
        memcpy(cmd, write, toWrite < 64 ? toWrite : 64);
        answer(d, names[d - devices], cmd, out);
        snprintf(read, toRead, "%s", out);
    }
    pthread_mutex_unlock(&lock);
    return d != NULL;
}
