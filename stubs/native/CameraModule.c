/* Stand-in for machine fix's CameraModule.dll (see machinefix_module.h). */
#define MODULE_DEVICE "camera"
#include "machinefix_module.h"
