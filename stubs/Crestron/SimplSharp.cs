/*
 * Stand-in for the control-system SDK namespace Crestron.SimplSharp, which the host platform
 * provides. The project's code imports it but uses none of its members, so it is empty here.
 */
namespace Crestron.SimplSharp
{
}
