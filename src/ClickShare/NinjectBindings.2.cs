using BeamCommon.Helpers;
using Ninject.Modules;
using ClickShare.Services;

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
