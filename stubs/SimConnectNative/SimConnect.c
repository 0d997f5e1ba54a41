/*
 * Stand-in for the native SimConnect.dll of the MSFS SDK, with only the entry points that
 * PmdgNativeSimConnectClient imports, built with gcc into a shared library named SimConnect.dll so
 * the app's DllImport finds it on Linux. The simulator "runs" while SIMCONNECT_STANDIN_SCRIPT names
 * a readable file, and quits once it no longer does; the PMDG 737 data block it serves is the raw
 * PMDG_NG3_Data block in the file PMDG_NG3_STANDIN_DATA names; the controls and events sent to the
 * aircraft are appended, one line each, to the file SIMCONNECT_STANDIN_LOG names, so a run shows
 * what the app sent.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define S_OK 0
#define E_FAIL ((int32_t)0x80004005)
#define RECV_ID_QUIT 3
#define RECV_ID_CLIENT_DATA 16
#define RECV_HEADER_SIZE 40
#define MAX_NAMES 16

typedef void (*DispatchProc)(void *data, uint32_t size, void *context);

/* Client data areas and client events share one id space here, as the client gives them distinct ids. */
typedef struct {
    uint32_t ids[MAX_NAMES];
    char names[MAX_NAMES][64];
    int count;
    int requesting;
    int quit;
    uint32_t request_id;
    uint32_t define_id;
    double last_delivery;
} Connection;

static double now_seconds(void) {
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static void remember_name(Connection *connection, uint32_t id, const char *name) {
    if (connection->count == MAX_NAMES) return;
    connection->ids[connection->count] = id;
    snprintf(connection->names[connection->count], sizeof connection->names[0], "%s", name);
    connection->count++;
}

static const char *name_of(const Connection *connection, uint32_t id) {
    for (int i = 0; i < connection->count; i++)
        if (connection->ids[i] == id) return connection->names[i];
    return "?";
}

static void append_log(const char *line) {
    const char *path = getenv("SIMCONNECT_STANDIN_LOG");
    FILE *log = path ? fopen(path, "a") : NULL;
    if (!log) return;
    fprintf(log, "%s\n", line);
    fclose(log);
}

int32_t SimConnect_Open(void **handle, const char *name, void *window, uint32_t user_event, void *event_handle, uint32_t config_index) {
    const char *script = getenv("SIMCONNECT_STANDIN_SCRIPT");
    *handle = NULL;
    if (!script || access(script, R_OK) != 0) return E_FAIL;
    *handle = calloc(1, sizeof(Connection));
    return S_OK;
}

int32_t SimConnect_Close(void *handle) {
    free(handle);
    return S_OK;
}

int32_t SimConnect_MapClientDataNameToID(void *handle, const char *name, uint32_t client_data_id) {
    remember_name(handle, client_data_id, name);
    return S_OK;
}

int32_t SimConnect_MapClientEventToSimEvent(void *handle, uint32_t event_id, const char *event_name) {
    remember_name(handle, event_id, event_name);
    return S_OK;
}

int32_t SimConnect_AddToClientDataDefinition(void *handle, uint32_t define_id, uint32_t offset, uint32_t size_or_type, float epsilon, uint32_t datum_id) {
    return S_OK;
}

int32_t SimConnect_RequestClientData(void *handle, uint32_t client_data_id, uint32_t request_id, uint32_t define_id, uint32_t period, uint32_t flags, uint32_t origin, uint32_t interval, uint32_t limit) {
    Connection *connection = handle;
    connection->requesting = 1;
    connection->request_id = request_id;
    connection->define_id = define_id;
    connection->last_delivery = -1e9;
    return S_OK;
}

int32_t SimConnect_SetClientData(void *handle, uint32_t client_data_id, uint32_t define_id, uint32_t flags, uint32_t reserved, uint32_t unit_size, const void *data) {
    uint32_t control[2] = {0, 0};
    memcpy(control, data, unit_size < sizeof control ? unit_size : sizeof control);
    char line[160];
    snprintf(line, sizeof line, "SetClientData %s event=%u parameter=%u", name_of(handle, client_data_id), control[0], control[1]);
    append_log(line);
    return S_OK;
}

int32_t SimConnect_TransmitClientEvent(void *handle, uint32_t object_id, uint32_t event_id, uint32_t data, uint32_t group_id, uint32_t flags) {
    char line[160];
    snprintf(line, sizeof line, "TransmitClientEvent %s data=%u", name_of(handle, event_id), data);
    append_log(line);
    return S_OK;
}

/* Delivers the data block at most once a second, as the client's SECOND period asks; once the
 * simulator has quit, one quit message (a bare receive header), then failures, as a dead connection. */
int32_t SimConnect_CallDispatch(void *handle, DispatchProc dispatch, void *context) {
    Connection *connection = handle;
    const char *script = getenv("SIMCONNECT_STANDIN_SCRIPT");
    if (connection->quit) return E_FAIL;
    if (!script || access(script, R_OK) != 0) {
        uint32_t quit[3] = {sizeof quit, 1, RECV_ID_QUIT};
        connection->quit = 1;
        dispatch(quit, sizeof quit, context);
        return S_OK;
    }
    const char *path = getenv("PMDG_NG3_STANDIN_DATA");
    if (!connection->requesting || !path || now_seconds() - connection->last_delivery < 1.0) return S_OK;
    FILE *file = fopen(path, "rb");
    if (!file) return S_OK;
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    fseek(file, 0, SEEK_SET);
    uint8_t *message = calloc(1, RECV_HEADER_SIZE + size);
    size_t read = fread(message + RECV_HEADER_SIZE, 1, size, file);
    fclose(file);
    /* dwSize, dwVersion, dwID, dwRequestID, dwObjectID, dwDefineID, dwFlags, dwentrynumber, dwoutof, dwDefineCount */
    uint32_t header[10] = {RECV_HEADER_SIZE + (uint32_t)read, 1, RECV_ID_CLIENT_DATA, connection->request_id, 0, connection->define_id, 0, 1, 1, 1};
    memcpy(message, header, sizeof header);
    connection->last_delivery = now_seconds();
    dispatch(message, header[0], context);
    free(message);
    return S_OK;
}
