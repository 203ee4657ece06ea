/*
 * Declares an empty class that holds no members or behavior.
 */
namespace GarneVel.CoreAddin.ContractHandlers.SelfSelectContract
{
    public class SelfSelectContract
    {
    }
}
