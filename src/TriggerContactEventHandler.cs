/*
 * Delegate for trigger contacts that receives the trigger and the rigid body involved.
 */
namespace Sollevia
{
    public delegate void TriggerContactEventHandler(Trigger sender, RigidBody rigidBody);
}
