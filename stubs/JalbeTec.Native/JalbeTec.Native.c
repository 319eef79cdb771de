/* Stand-in for the native ICCP client library (JalbeTec.Native), which cannot be had: it plays the remote
 * ICCP peer. Each service pass reports one value for each client data value (Cdv) listed in the ICCP
 * configuration file, with values that change from pass to pass, to the registered callbacks. */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/time.h>

#define CONFIG_FILE "/usr/galdavo/network/siscoiccpcfg.xml"

typedef struct { int seconds; short milliseconds; } timestamp_t;
typedef void (*log_message_callback)(int log_type, const char *message);
typedef void (*receive_data_value_callback)(int data_type, const char *name, int value, timestamp_t timestamp, unsigned char flags, unsigned short cov);
typedef void (*receive_mms_object_name_callback)(const char *dv_name, unsigned char scope, const char *domain_name, const char *name);

enum { LOG_ERROR = 1, LOG_WARNING = 2, LOG_INFO = 4, LOG_DEBUG = 8 };

/* The managed DataType enumeration, in its order */
static const char *data_types[] = {
    "Real", "State", "Discrete", "StateSupp", "RealQ", "StateQ", "DiscreteQ", "StateSuppQ",
    "RealQTimeTag", "StateQTimeTag", "DiscreteQTimeTag", "StateSuppQTimeTag",
    "RealExtended", "StateExtended", "DiscreteExtended", "StateSuppExtended",
    "RealQTimeTagExtended", "StateQTimeTagExtended", "DiscreteQTimeTagExtended", "StateSuppQTimeTagExtended",
    "SingleProtectionEvent", "PackedProtectionEvent", "Special", "SupportedFeatures", "VisibleString",
    "Tase2Version", "MMSObjectName", "DsTs1996", "DsTs2000", "Timestamp", "Int16", "DSConditions" };
#define DATA_TYPE_COUNT (int)(sizeof(data_types) / sizeof(data_types[0]))
#define MMS_OBJECT_NAME 26

/* Quality of each point, by its position in the file: good, suspect, abnormal, calculated, then each other
 * validity, source and time stamp code */
static const unsigned char qualities[] = { 0x00, 0x20, 0x02, 0x04, 0x01, 0x10, 0x30, 0x08, 0x0C };

typedef struct { char name[64]; int type; } point_t;

static log_message_callback log_cb;
static receive_data_value_callback data_cb;
static receive_mms_object_name_callback mms_cb;
static point_t *points;
static int point_count;
static int pass;

static void log_message(int log_type, const char *format, ...)
{
    char message[512];
    va_list args;
    va_start(args, format);
    vsnprintf(message, sizeof message, format, args);
    va_end(args);

    if (log_cb)
        log_cb(log_type, message);
}

/* Copies the text of the first <tag ...>text</tag> within [start, end) */
static int element_text(const char *start, const char *end, const char *tag, char *text, size_t size)
{
    char open[32];
    snprintf(open, sizeof open, "<%s", tag);
    const char *at = strstr(start, open);

    if (!at || at >= end || !(at = strchr(at, '>')) || at >= end)
        return 0;

    size_t length = strcspn(++at, "<");
    length = length < size ? length : size - 1;
    memcpy(text, at, length);
    text[length] = '\0';
    return 1;
}

static int load_points(void)
{
    FILE *file = fopen(CONFIG_FILE, "rb");

    if (!file)
        return 0;

    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    rewind(file);
    char *xml = calloc(1, size + 1);
    size_t read = fread(xml, 1, size, file);
    fclose(file);
    xml[read] = '\0';

    for (const char *cdv = strstr(xml, "<Cdv>"); cdv; cdv = strstr(cdv + 1, "<Cdv>"))
    {
        const char *end = strstr(cdv, "</Cdv>");
        char type[64];
        point_t point = { .type = -1 };

        if (!end || !element_text(cdv, end, "ObjName", point.name, sizeof point.name) || !element_text(cdv, end, "DataType", type, sizeof type))
            continue;

        for (int i = 0; i < DATA_TYPE_COUNT; i++)
            if (strcmp(type, data_types[i]) == 0)
                point.type = i;

        if (point.type < 0)
        {
            log_message(LOG_WARNING, "Client data value %s has unknown data type %s", point.name, type);
            continue;
        }

        points = realloc(points, (point_count + 1) * sizeof(point_t));
        points[point_count++] = point;
    }

    free(xml);
    return 1;
}

int initialize_iccp(const char *app_name)
{
    free(points);
    points = NULL;
    point_count = 0;
    pass = 0;

    if (!load_points())
    {
        log_message(LOG_ERROR, "Cannot read ICCP configuration %s for %s", CONFIG_FILE, app_name);
        return 1;
    }

    log_message(LOG_INFO, "ICCP client %s started with %d client data values from %s", app_name, point_count, CONFIG_FILE);
    return 0;
}

void terminate_iccp(void)
{
    free(points);
    points = NULL;
    point_count = 0;
    log_message(LOG_INFO, "ICCP client stopped after %d service passes", pass);
}

void service_iccp_operations(void)
{
    struct timeval now;
    gettimeofday(&now, NULL);
    timestamp_t timestamp = { (int)now.tv_sec, (short)(now.tv_usec / 1000) };
    pass++;

    for (int i = 0; i < point_count; i++)
    {
        const point_t *point = &points[i];
        const char *type = data_types[point->type];
        int value = (i + 1) * 100 + pass;
        double shown = value;
        unsigned char flags = strchr(type, 'Q') || strstr(type, "Extended") ? qualities[i % sizeof qualities] : 0;

        if (strncmp(type, "Real", 4) == 0)
        {
            float real = value + 0.5f;
            shown = real;
            memcpy(&value, &real, sizeof value);
        }
        else if (strncmp(type, "State", 5) == 0 && strncmp(type, "StateSupp", 9) != 0)
        {
            /* The extended types carry the state in the value's bits 7-6; their quality's bits 7-6 are Invalid and Questionable */
            if (strstr(type, "Extended"))
                shown = value = pass % 2 ? 0x40 : 0x80;
            else
                flags |= pass % 2 ? 0x40 : 0x80;
        }

        log_message(LOG_DEBUG, "Pass %d: %s (%s) value %g, flags 0x%02X", pass, point->name, type, shown, flags);

        if (point->type == MMS_OBJECT_NAME)
        {
            if (mms_cb)
                mms_cb(point->name, 0, "", point->name);
        }
        else if (data_cb)
        {
            data_cb(point->type, point->name, value, timestamp, flags, (unsigned short)pass);
        }
    }
}

void set_log_message_callback(log_message_callback callback) { log_cb = callback; }

void set_receive_data_value_callback(receive_data_value_callback callback) { data_cb = callback; }

void set_receive_mms_object_name_callback(receive_mms_object_name_callback callback) { mms_cb = callback; }
