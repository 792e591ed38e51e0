/*
 * Stand-in for the control-system SDK namespace Crestron.DeviceDrivers.EntityModel, which the host
 * platform provides. The project's code imports it but uses none of its members, so it is empty here.
 */
namespace Crestron.DeviceDrivers.EntityModel
{
}
