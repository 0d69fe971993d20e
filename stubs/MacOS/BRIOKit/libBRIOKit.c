/* Stand-in for the native USB device library libBRIOKit.dylib. It keeps no devices of its own:
 * objc_getClass returns the address of an interned class name, and objc_msgSend hands the
 * receiver, the selector and up to four arguments to the handler that the managed device
 * stand-in registers (BRIOKitStandIn.Messenger). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>

typedef intptr_t (*briokit_handler)(intptr_t, intptr_t, intptr_t, intptr_t, intptr_t, intptr_t);

static briokit_handler handler;
static char *classes[64];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

void briokit_set_handler(briokit_handler h)
{
    handler = h;
}

intptr_t objc_getClass(const char *name)
{
    intptr_t found = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 64 && !found; i++) {
        if (classes[i] == NULL) {
            classes[i] = strdup(name);
        }
        if (strcmp(classes[i], name) == 0) {
            found = (intptr_t)classes[i];
        }
    }
    pthread_mutex_unlock(&lock);
    return found;
}

intptr_t objc_msgSend(intptr_t receiver, intptr_t selector, intptr_t a1, intptr_t a2, intptr_t a3, intptr_t a4)
{
    return handler ? handler(receiver, selector, a1, a2, a3, a4) : 0;
}
