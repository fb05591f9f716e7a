using System;
using System.Configuration;
using System.Reflection;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace QuadeLia.Tests
{
    /// <summary>
    /// Makes the test runner's application domain under Mono look like the program's own.
    /// </summary>
    static class TestHost
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            // The program builds its paths as BaseDirectory + name, as .NET Framework's base
            // directory ends with a separator; the runner's domain gives it without one.
            var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(AppDomain.CurrentDomain);
            if (setup != null && !setup.ApplicationBase.EndsWith("/"))
            {
                setup.ApplicationBase += "/";
            }
            // Outside the default domain, Mono's System.Web swaps in its web configuration on its
            // first URL encoding, and the test's app settings are lost; swap the original back.
            FieldInfo configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            object original = configSystem?.GetValue(null);
            System.Web.HttpUtility.UrlEncode(" ");
            configSystem?.SetValue(null, original);
        }
    }
}
