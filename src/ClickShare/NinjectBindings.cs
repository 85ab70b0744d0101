/*
 * Maps the registry interfaces to their Windows implementations for the kernel built in Main. Only
 * RegistryService is shared across resolutions; the other two are created anew each time.
 */
using BeamCommon.Helpers;
using ClickShare.Services;
using Ninject.Modules;

namespace ClickShare
{
    public class NinjectBindings : NinjectModule
    {
        public override void Load()
        {
            Bind<IRegistryService>().To<RegistryService>().InSingletonScope();
            Bind<IRegistryHelper>().To<RegistryHelper>();
            Bind<IRegistry>().To<RegistryWrapper>();
        }
    }
}
