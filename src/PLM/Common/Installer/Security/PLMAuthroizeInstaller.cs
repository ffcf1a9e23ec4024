/*
 * Converts PLM authorization data after install, using the installer's context, then continues
 * with the base post-install step.
 */
using System.ComponentModel;
using Kingdee.BOS;
using Kingdee.BOS.Install.Core;

namespace Kingdee.K3.PLM.Common.Installer.Security
{
    [Description("PLM授权信息转换为位计算模式")]
    public class PLMAuthroizeInstaller : AbstractKDInstaller
    {
        public override void OnPostInstall(object s, AbstractKDInstaller e)
        {
            AuthorizedDataManager dataManager = new AuthorizedDataManager();
            dataManager.Converting(e.Context, null);

            // Runs only after the conversion call returns without throwing.
            base.OnPostInstall(s, e);
        }
    }
}
