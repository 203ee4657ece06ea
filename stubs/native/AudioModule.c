/* Stand-in for machine fix's AudioModule.dll (see machinefix_module.h). */
#define MODULE_DEVICE "audio"
#include "machinefix_module.h"
