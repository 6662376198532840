/*
 * Stand-in for the ValvaTo T24 base-station driver, Lib\T24AdvDrv64.dll (a Windows DLL driving a USB
 * base station), for the base station and for one wireless load-cell module: none can be had here.
 * Only the functions that ValvaTo_BSU calls, with the signatures of src/Meters/Meters/DLLModule.cs and
 * the codes of src/ValvaTo/ValvaTo.cs, and a few T24STUB_ functions that only the tests call.
 *
 * A base station is there while the port is open. Its module pairs when SOFTPAIR names its id, under
 * the data tag given; after COMMANDRESUME it sends its value under that tag: DATAPROVIDERINFO reports it,
 * and a thread of this library calls the registered callback about every 100 ms.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stddef.h>
#include <unistd.h>

typedef void (*data_callback)(unsigned char base_station, int data_tag, float value, unsigned char status,
                              unsigned char error, unsigned char low_batt, unsigned char rssi, unsigned char cv);

enum { PORT_OPENED_OK = 0, RESUME_OK = 0, NO_RESPONSE_FROM_REMOTE = 2, PAIR_OK = 0, PAIR_FAILED = 2 };

static const int base_station_id = 0x5A17;
static const unsigned char base_station_address = 1;

/* recursive: the callback may unregister itself or close the port from its own thread */
static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static pthread_once_t sender_started = PTHREAD_ONCE_INIT;
static data_callback callback;
static int port_open;
static int module_id = 0x1234AB;
static float module_value;
static unsigned char module_error;
static int paired, data_tag, sending;
static int answering = 1; /* 0: the module answers no command, as one out of reach */

static int has_station(unsigned char base_station)
{
    return port_open && base_station == base_station_address;
}

static void *send_values(void *unused)
{
    (void)unused;
    for (;;)
    {
        usleep(100000);
        pthread_mutex_lock(&lock);
        if (port_open && paired && sending && callback)
            callback(base_station_address, data_tag, module_value, 0, module_error, 0, 100, 0);
        pthread_mutex_unlock(&lock);
    }
    return NULL;
}

static void start_sender(void)
{
    pthread_t thread;
    pthread_create(&thread, NULL, send_values, NULL);
    pthread_detach(thread);
}

/* the callback is called from this library's own thread */
void SETCROSSTHREADCALLBACK(void)
{
    pthread_once(&sender_started, start_sender);
}

unsigned char OPENPORT(unsigned char com_port, int baud_rate)
{
    (void)com_port;
    (void)baud_rate;
    pthread_mutex_lock(&lock);
    port_open = 1;
    pthread_mutex_unlock(&lock);
    return PORT_OPENED_OK;
}

void CLOSEPORT(void)
{
    pthread_mutex_lock(&lock);
    port_open = 0;
    paired = 0;
    sending = 0;
    pthread_mutex_unlock(&lock);
}

int BASESTATIONID(unsigned char base_station)
{
    return has_station(base_station) ? base_station_id : 0;
}

unsigned char SOFTPAIR(unsigned char base_station, int id, int tag)
{
    pthread_mutex_lock(&lock);
    int ok = has_station(base_station) && id == module_id;
    if (ok)
    {
        paired = 1;
        data_tag = tag;
    }
    pthread_mutex_unlock(&lock);
    return ok ? PAIR_OK : PAIR_FAILED;
}

unsigned char COMMANDRESUME(unsigned char base_station, int id)
{
    pthread_mutex_lock(&lock);
    int ok = has_station(base_station) && paired && id == module_id && answering;
    if (ok)
        sending = 1;
    pthread_mutex_unlock(&lock);
    return ok ? RESUME_OK : NO_RESPONSE_FROM_REMOTE;
}

unsigned char DATAPROVIDERINFO(int tag, unsigned char *base_station, float *value, unsigned char *status,
                               unsigned char *rssi, unsigned char *cv, unsigned char *error,
                               unsigned char *low_batt, int *ms_interval, int *ms_last_received)
{
    pthread_mutex_lock(&lock);
    int received = port_open && paired && sending && tag == data_tag;
    if (received)
    {
        *base_station = base_station_address;
        *value = module_value;
        *status = 0;
        *rssi = 100;
        *cv = 0;
        *error = module_error;
        *low_batt = 0;
        *ms_interval = 100;
        *ms_last_received = 0;
    }
    pthread_mutex_unlock(&lock);
    return received ? 1 : 0;
}

void REGISTERCALLBACKDP(void *address)
{
    pthread_mutex_lock(&lock);
    callback = (data_callback)address;
    pthread_mutex_unlock(&lock);
}

/* called only by the tests */

void T24STUB_SETMODULEID(int id)
{
    pthread_mutex_lock(&lock);
    module_id = id;
    pthread_mutex_unlock(&lock);
}

void T24STUB_SETMODULEVALUE(float value)
{
    pthread_mutex_lock(&lock);
    module_value = value;
    pthread_mutex_unlock(&lock);
}

void T24STUB_SETMODULEERROR(unsigned char error)
{
    pthread_mutex_lock(&lock);
    module_error = error;
    pthread_mutex_unlock(&lock);
}

void T24STUB_SETMODULESENDING(unsigned char on)
{
    pthread_mutex_lock(&lock);
    sending = on && paired;
    pthread_mutex_unlock(&lock);
}

void T24STUB_SETMODULEANSWERING(unsigned char on)
{
    pthread_mutex_lock(&lock);
    answering = on;
    pthread_mutex_unlock(&lock);
}

int T24STUB_ISPORTOPEN(void)
{
    return port_open;
}
