/* STAND-IN: the audiometer's native cross-check recorder/analyser (CrossCheckCpp.dll), part of a
 * device that cannot be had here. Built with gcc into libCrossCheckCpp.so, the name Mono probes
 * for [DllImport("CrossCheckCpp.dll")]. It keeps the contract CrossCheck.cs expects: a negative
 * return is a failure explained by GetLastErrorMessage; strings are malloc'd and freed by
 * DestroyChar. A measurement is computed from its arguments and passes unless a setting says
 * otherwise.
 *
 * Settings (environment variables, read when called):
 *   CROSSCHECK_SERIAL        serial number                     (default KW-STANDIN-0001)
 *   CROSSCHECK_CALIBRATION   "yyyy-mm-dd hh:mm:ss"             (default 2026-01-15 09:30:00)
 *   CROSSCHECK_HF            1 = high-frequency device          (default 0)
 *   CROSSCHECK_TYPE          cross-check type: x, m, or n = none (default x)
 *   CROSSCHECK_FAIL          "<Hz>:<reason>[:<times>]|..."  that frequency fails with that reason
 *                            (the first <times> measurements only, when given)
 *   CROSSCHECK_ERROR         "<Hz>:<message>"  measuring that frequency fails (return -1)
 *   CROSSCHECK_CREATE_ERROR  CreateCrossCheck fails with this message
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_FAILS 32

typedef struct {
    char type;                 /* set by SetXcheckType; 0 = use the setting */
    char last_error[512];
    int fail_count[MAX_FAILS]; /* measurements failed so far per CROSSCHECK_FAIL entry */
} cross_check;

static char *copy_string(const char *s)
{
    char *p = (char *)malloc(strlen(s) + 1);
    strcpy(p, s);
    return p;
}

static const char *setting(const char *name, const char *fallback)
{
    const char *v = getenv(name);
    return (v && *v) ? v : fallback;
}

static int fail(cross_check *cc, const char *message)
{
    snprintf(cc->last_error, sizeof cc->last_error, "%s", message);
    return -1;
}

void *CreateCrossCheck(char **err)
{
    const char *refuse = getenv("CROSSCHECK_CREATE_ERROR");
    if (refuse && *refuse) {
        *err = copy_string(refuse);
        return NULL;
    }
    *err = NULL;
    return calloc(1, sizeof(cross_check));
}

int DestroyCrossCheck(void *h)
{
    free(h);
    return 0;
}

int DestroyChar(char **pp)
{
    if (pp) {
        free(*pp);
        *pp = NULL;
    }
    return 0;
}

int GetLastErrorMessage(void *h, char **msg)
{
    *msg = copy_string(((cross_check *)h)->last_error);
    return 0;
}

int PreSelectRecordingSide(void *h, char side)
{
    if (side != 'L' && side != 'R')
        return fail((cross_check *)h, "Unknown recording side");
    return 0;
}

int IsHF_CyvoVia(void *h, int32_t *is_hf)
{
    (void)h;
    *is_hf = atoi(setting("CROSSCHECK_HF", "0")) != 0;
    return 0;
}

int GetXcheckType(void *h, char *t)
{
    cross_check *cc = (cross_check *)h;
    char type = cc->type ? cc->type : setting("CROSSCHECK_TYPE", "x")[0];
    *t = (type == 'x' || type == 'm') ? type : '\0';
    return 0;
}

int SetXcheckType(void *h, char t)
{
    ((cross_check *)h)->type = t ? t : 'n';
    return 0;
}

int GetSerialNumber(void *h, char **sn)
{
    (void)h;
    *sn = copy_string(setting("CROSSCHECK_SERIAL", "KW-STANDIN-0001"));
    return 0;
}

int GetCalibrationDate(void *h, int *y, int *mo, int *d, int *hh, int *mi, int *s)
{
    const char *date = setting("CROSSCHECK_CALIBRATION", "2026-01-15 09:30:00");
    *hh = *mi = *s = 0;
    if (sscanf(date, "%d-%d-%d %d:%d:%d", y, mo, d, hh, mi, s) < 3)
        return fail((cross_check *)h, "The calibration date could not be read from the device");
    return 0;
}

/* Looks up "<Hz>:<text>[:<times>]" entries separated by '|'; copies <text> of the entry for this
 * frequency and returns its index, or -1. */
static int find_entry(const char *list, double freq, char *text, size_t size, int *times)
{
    int index = 0;
    const char *p = list;
    while (p && *p) {
        const char *end = strchr(p, '|');
        size_t len = end ? (size_t)(end - p) : strlen(p);
        char entry[512];
        char *colon, *count;
        if (len >= sizeof entry) len = sizeof entry - 1;
        memcpy(entry, p, len);
        entry[len] = '\0';
        colon = strchr(entry, ':');
        if (colon && (int)(atof(entry) + 0.5) == (int)(freq + 0.5)) {
            count = strchr(colon + 1, ':');
            *times = count ? atoi(count + 1) : -1;
            if (count) *count = '\0';
            snprintf(text, size, "%s", colon + 1);
            return index;
        }
        index++;
        p = end ? end + 1 : NULL;
    }
    return -1;
}

int RunCrossCheckRecordOnly(void *h, char play, char rec, double freq_Hz, int duration_ms, char **result)
{
    cross_check *cc = (cross_check *)h;
    char text[512], buffer[1024];
    const char *verdict = "Pass", *reason = "None";
    double calibrated = -30.0 - freq_Hz / 1000.0, deviation = -0.25;
    int times, entry;

    *result = NULL;
    if ((play != 'L' && play != 'R') || (rec != 'L' && rec != 'R'))
        return fail(cc, "Unknown play or record side");
    if (duration_ms <= 0)
        return fail(cc, "Not enough samples");
    if (find_entry(getenv("CROSSCHECK_ERROR"), freq_Hz, text, sizeof text, &times) >= 0)
        return fail(cc, text);

    entry = find_entry(getenv("CROSSCHECK_FAIL"), freq_Hz, text, sizeof text, &times);
    if (entry >= 0 && entry < MAX_FAILS && (times < 0 || cc->fail_count[entry] < times)) {
        cc->fail_count[entry]++;
        verdict = "Fail";
        reason = text;
        deviation = -6.5;
    }
    snprintf(buffer, sizeof buffer,
             "PlaySide=%c;RecordSide=%c;TestFrequency=%.1f;MeasuredFrequency=%.2f;CalibratedLevel=%.2f;"
             "MeasuredLevel=%.2f;SNR=%.1f;AmplitudeDeviation=%.2f;Result=%s;Reason=%s;",
             play, rec, freq_Hz, freq_Hz * 1.00001, calibrated, calibrated + deviation,
             strcmp(verdict, "Pass") ? 8.5 : 42.5, deviation, verdict, reason);
    *result = copy_string(buffer);
    return 0;
}
