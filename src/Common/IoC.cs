using Unity;

namespace BravaRex.Common
{
    /// <summary>
    /// The process-wide Unity container that every library registers its implementations in.
    /// </summary>
    public static class IoC
    {
        private static readonly IUnityContainer container = new UnityContainer();

        public static void RegisterSingleton<TFrom, TTo>() where TTo : TFrom
        {
            container.RegisterSingleton<TFrom, TTo>();
        }

        public static void RegisterInstance<T>(T instance)
        {
            container.RegisterInstance<T>(instance);
        }

        public static T Resolve<T>()
        {
            return container.Resolve<T>();
        }
    }
}
