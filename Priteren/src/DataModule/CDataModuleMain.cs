/*
 * Holds the application configuration, which LoadConfig replaces with whatever Load returns when
 * called on a fresh instance.
 */
using CustomFunction;
using FrameWorkForm;
using M8000;
using ApplicationLog;
using ApplicationConfig;

namespace DataModule
{
    public class CDataModuleMain : CDataModuleCustomMain
    {
        public CApplicationConfig ApplicationConfig;

        public void LoadConfig()
        {
            ApplicationConfig = new CApplicationConfig();
            ApplicationConfig =ApplicationConfig.Load();
        }
    }
}
