using Evmeria.API.ACS.Core;
using Unity;

namespace Evmeria.Business.Framework.Unity
{
    /// <summary>
    /// Resolves the service's dependencies from one Unity container
    /// </summary>
    public static class DependencyResolver
    {
        private static readonly IUnityContainer container = new UnityContainer()
            .RegisterType<IAcsDataRetrieval, AcsDataRetrieval>();

        public static T Resolve<T>()
        {
            return container.Resolve<T>();
        }
    }
}
