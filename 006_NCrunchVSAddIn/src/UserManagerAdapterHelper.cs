/*
 * Registers a new UserManagerAdapter with the service locator so that later lookups, such as
 * licence checks, can resolve it.
 */
using nCrunch.Common;
using JalsaLix.Model.Client;

namespace nCrunch.VSAddIn;

public static class UserManagerAdapterHelper
{
    public static void InitialiseServiceLocator()
    {
        ServiceLocator.Instance.AddInstance<UserManagerAdapter>(new UserManagerAdapter());
    }
}
