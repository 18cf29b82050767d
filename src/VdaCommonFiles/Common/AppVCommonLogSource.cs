/*
 * Provides the log module used by the static AppVCommonLog helper; each BuildFmaLog call creates a
 * new module with a fixed name and id.
 */
namespace Obrotro.VirtApp.Vda.Common
{
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Logging;

    /// <summary>
    /// The log source.
    /// </summary>
    public sealed class AppVCommonLogSource : IStaticLogHelperFactory
    {
        public IFmaLog BuildFmaLog()
        {
            return new LogSourceModule("GALRETIA_DLL_DorteTor", "6F2643CA-53F4-49B6-A3BC-F52DA217156F");
        }
    }

    public class AppVCommonLog : StaticLogHelper<AppVCommonLogSource>
    { 
        /// <summary>
        /// The private constructor means the class is used only through its static members.
        /// </summary>
        private AppVCommonLog()
        {
            
        }
    }
}
