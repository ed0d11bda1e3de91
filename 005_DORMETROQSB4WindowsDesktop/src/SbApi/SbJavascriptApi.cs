using System.Runtime.InteropServices;

namespace DORMETRO.QSB4WindowsDesktop.SbApi
{
    /// <summary>
    /// The object that pages reach as window.external; each call is handed on to the
    /// SecureBrowserApi.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class SbJavascriptApi
    {
        private readonly SecureBrowserApi _secureBrowserApi;

        public SbJavascriptApi(SecureBrowserApi secureBrowserApi)
        {
            _secureBrowserApi = secureBrowserApi;
        }

        public string sbGetVersion() => _secureBrowserApi.sbGetVersion();

        public void sbPopUp(string options) => _secureBrowserApi.sbPopUp(options);
    }
}
