/* Stand-in for machine fix's TouchPadModule.dll (see machinefix_module.h). */
#define MODULE_DEVICE "touchpad"
#include "machinefix_module.h"
