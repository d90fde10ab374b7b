/*
 * Stand-in for a vendor's RP1210 adapter driver (the <API>.dll that RP121032.INI names) with
 * one J1939 device on a bus that holds a single engine controller. Built by gcc as an ELF shared
 * library under System32/ so that Rp1210Registry finds it and Rp1210Native binds its exports.
 *
 * What it does, as a plain device would:
 *  - RP1210_ClientConnect hands out client ids for device 1 and protocol "J1939" (optionally
 *    followed by ":Baud=..." parameters); a client's filters start closed.
 *  - RP1210_SendCommand: Set_All_Filters_States_to_Pass/Discard, Echo_Transmitted_Messages,
 *    Protect_J1939_Address (the claim is sent on the bus; the controller's own address is lost),
 *    Release_J1939_Address.
 *  - RP1210_SendMessage puts a J1939 message (PGN 3 bytes LE, how/priority, SA, DA, data) on the
 *    bus: the sender gets it back with echo byte 1 when echo is on, other clients with echo on get
 *    it with 0; a client with echo off gets no echo byte.
 *    A Request (PGN 59904) for Address Claimed (PGN 60928), global or to the controller, is
 *    answered with the controller's claim.
 *  - RP1210_ReadMessage returns one record: 4-byte big-endian timestamp in 100 us ticks (the
 *    TimeStampWeight in the vendor INI), the echo byte (with echo on), then the message as sent.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#if defined(__i386__)
#define RP1210_API __attribute__((stdcall, visibility("default")))
#else
#define RP1210_API __attribute__((visibility("default")))
#endif

#define MAX_CLIENTS 16
#define QUEUE_LEN 256
#define MAX_RECORD (5 + 6 + 1785)

#define ERR_INVALID_CLIENT_ID 129
#define ERR_CLIENT_AREA_FULL 131
#define ERR_INVALID_DEVICE 134
#define ERR_INVALID_PROTOCOL 136
#define ERR_MESSAGE_TOO_LONG 141
#define ERR_INVALID_COMMAND 144
#define ERR_ADDRESS_LOST 153
#define ERR_CODE_NOT_FOUND 154

#define CMD_SET_ALL_FILTERS_TO_PASS 3
#define CMD_ECHO_TRANSMITTED_MESSAGES 16
#define CMD_SET_ALL_FILTERS_TO_DISCARD 17
#define CMD_PROTECT_J1939_ADDRESS 19
#define CMD_RELEASE_J1939_ADDRESS 31

#define PGN_REQUEST 0xEA00u
#define PGN_ADDRESS_CLAIMED 0xEE00u

/* The engine controller on the bus: source address 0, NAME with function 0 (engine), industry
 * group 1 (on-highway), manufacturer code 0x123, identity number 0x1A2B3. */
#define CONTROLLER_SA 0x00
#define CONTROLLER_NAME ((1ULL << 60) | (0ULL << 40) | (0x123ULL << 21) | 0x1A2B3ULL)

typedef struct {
    int len;
    uint8_t bytes[MAX_RECORD];
} record_t;

typedef struct {
    int in_use;
    int filters_pass;
    int echo;
    int head, count;
    record_t queue[QUEUE_LEN];
} client_t;

static client_t clients[MAX_CLIENTS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t arrived = PTHREAD_COND_INITIALIZER;

static const char *error_text(int code)
{
    switch (code) {
    case ERR_INVALID_CLIENT_ID: return "ERR_INVALID_CLIENT_ID";
    case ERR_CLIENT_AREA_FULL: return "ERR_CLIENT_AREA_FULL";
    case ERR_INVALID_DEVICE: return "ERR_INVALID_DEVICE";
    case ERR_INVALID_PROTOCOL: return "ERR_INVALID_PROTOCOL";
    case ERR_MESSAGE_TOO_LONG: return "ERR_MESSAGE_TOO_LONG";
    case ERR_INVALID_COMMAND: return "ERR_INVALID_COMMAND";
    case ERR_ADDRESS_LOST: return "ERR_ADDRESS_LOST";
    default: return NULL;
    }
}

/* The device's free-running clock in ticks of 100 us (the monotonic clock, wrapping at 32 bits). */
static uint32_t now_ticks(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    int64_t us = (int64_t)t.tv_sec * 1000000 + t.tv_nsec / 1000;
    return (uint32_t)(us / 100);
}

static client_t *client_at(short id)
{
    return id >= 0 && id < MAX_CLIENTS && clients[id].in_use ? &clients[id] : NULL;
}

/* Puts a message on the bus as every client with open filters receives it; the sender only with
 * echo on. Call with the lock held. */
static void bus_put(const uint8_t *msg, int len, int sender)
{
    uint32_t ts = now_ticks();
    for (int i = 0; i < MAX_CLIENTS; i++) {
        client_t *c = &clients[i];
        if (!c->in_use || !c->filters_pass || (i == sender && !c->echo) || c->count == QUEUE_LEN)
            continue;
        record_t *r = &c->queue[(c->head + c->count) % QUEUE_LEN];
        r->bytes[0] = (uint8_t)(ts >> 24);
        r->bytes[1] = (uint8_t)(ts >> 16);
        r->bytes[2] = (uint8_t)(ts >> 8);
        r->bytes[3] = (uint8_t)ts;
        r->bytes[4] = i == sender ? 1 : 0;
        memcpy(r->bytes + 4 + c->echo, msg, (size_t)len);
        r->len = 4 + c->echo + len;
        c->count++;
    }
    pthread_cond_broadcast(&arrived);
}

static void put_claim(uint8_t sa, uint64_t name, int sender)
{
    uint8_t msg[14] = { PGN_ADDRESS_CLAIMED & 0xFF, (PGN_ADDRESS_CLAIMED >> 8) & 0xFF, 0, 6, sa, 0xFF };
    for (int i = 0; i < 8; i++) msg[6 + i] = (uint8_t)(name >> (8 * i));
    bus_put(msg, sizeof msg, sender);
}

/* The controller's part: it answers a Request for its Address Claimed. */
static void controller_hears(const uint8_t *msg, int len)
{
    uint32_t pgn = msg[0] | msg[1] << 8 | (uint32_t)msg[2] << 16;
    uint8_t da = msg[5];
    if ((pgn & 0x3FF00u) != PGN_REQUEST || len < 9 || (da != 0xFF && da != CONTROLLER_SA)) return;
    uint32_t requested = msg[6] | msg[7] << 8 | (uint32_t)msg[8] << 16;
    if (requested == PGN_ADDRESS_CLAIMED) put_claim(CONTROLLER_SA, CONTROLLER_NAME, -1);
}

RP1210_API short RP1210_ClientConnect(void *hwnd, short device, const char *protocol, int32_t tx_size,
                                      int32_t rx_size, short app_packetizes)
{
    (void)hwnd; (void)tx_size; (void)rx_size; (void)app_packetizes;
    if (device != 1) return ERR_INVALID_DEVICE;
    if (strncasecmp(protocol, "J1939", 5) != 0 || (protocol[5] != '\0' && protocol[5] != ':'))
        return ERR_INVALID_PROTOCOL;

    pthread_mutex_lock(&lock);
    short id = ERR_CLIENT_AREA_FULL;
    for (short i = 0; i < MAX_CLIENTS; i++) {
        if (clients[i].in_use) continue;
        memset(&clients[i], 0, sizeof clients[i]);
        clients[i].in_use = 1;
        id = i;
        break;
    }
    pthread_mutex_unlock(&lock);
    return id;
}

RP1210_API short RP1210_ClientDisconnect(short client)
{
    pthread_mutex_lock(&lock);
    client_t *c = client_at(client);
    if (c) c->in_use = 0;
    pthread_cond_broadcast(&arrived);
    pthread_mutex_unlock(&lock);
    return c ? 0 : ERR_INVALID_CLIENT_ID;
}

RP1210_API short RP1210_SendMessage(short client, const uint8_t *message, short size, short notify, short block)
{
    (void)notify; (void)block;
    if (size > MAX_RECORD - 5) return ERR_MESSAGE_TOO_LONG;
    pthread_mutex_lock(&lock);
    short rc = 0;
    if (!client_at(client)) rc = ERR_INVALID_CLIENT_ID;
    else if (size < 6) rc = ERR_INVALID_COMMAND;
    else {
        bus_put(message, size, client);
        controller_hears(message, size);
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

RP1210_API short RP1210_ReadMessage(short client, uint8_t *buffer, short size, short block)
{
    pthread_mutex_lock(&lock);
    client_t *c = client_at(client);
    while (c && block && c->count == 0) {
        pthread_cond_wait(&arrived, &lock);
        c = client_at(client);
    }
    short rc;
    if (!c) rc = -ERR_INVALID_CLIENT_ID;
    else if (c->count == 0) rc = 0;
    else if (c->queue[c->head].len > size) rc = -ERR_MESSAGE_TOO_LONG;
    else {
        record_t *r = &c->queue[c->head];
        memcpy(buffer, r->bytes, (size_t)r->len);
        rc = (short)r->len;
        c->head = (c->head + 1) % QUEUE_LEN;
        c->count--;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

RP1210_API short RP1210_SendCommand(short command, short client, const uint8_t *data, short size)
{
    pthread_mutex_lock(&lock);
    client_t *c = client_at(client);
    short rc = 0;
    if (!c) rc = ERR_INVALID_CLIENT_ID;
    else switch (command) {
    case CMD_SET_ALL_FILTERS_TO_PASS: c->filters_pass = 1; break;
    case CMD_SET_ALL_FILTERS_TO_DISCARD: c->filters_pass = 0; break;
    case CMD_ECHO_TRANSMITTED_MESSAGES:
        if (size < 1) rc = ERR_INVALID_COMMAND;
        else c->echo = data[0] != 0;
        break;
    case CMD_PROTECT_J1939_ADDRESS:
        if (size < 10) rc = ERR_INVALID_COMMAND;
        else if (data[0] == CONTROLLER_SA) rc = ERR_ADDRESS_LOST;
        else {
            uint64_t name = 0;
            for (int i = 7; i >= 0; i--) name = name << 8 | data[1 + i];
            put_claim(data[0], name, client);
        }
        break;
    case CMD_RELEASE_J1939_ADDRESS: break;
    default: rc = ERR_INVALID_COMMAND; break;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

RP1210_API short RP1210_ReadDetailedVersion(short client, char *api, char *dll, char *firmware)
{
    if (!client_at(client)) return ERR_INVALID_CLIENT_ID;
    strcpy(api, "3.0");
    strcpy(dll, "1.0 stand-in");
    strcpy(firmware, "none");
    return 0;
}

RP1210_API short RP1210_GetErrorMsg(short code, char *message)
{
    const char *text = error_text(code);
    if (!text) return ERR_CODE_NOT_FOUND;
    strcpy(message, text);
    return 0;
}
