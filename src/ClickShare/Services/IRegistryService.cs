/*
 * Two parameterless operations, named for setting the uninstall icon under ClickOnce or Squirrel
 * installs.
 */
namespace ClickShare.Services
{
    public interface IRegistryService
    {
        void SetClickOnceUninstallIcon();

        void SetSquirrelUninstallIcon();
    }
}
