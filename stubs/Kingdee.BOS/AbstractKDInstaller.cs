// Stand-in for the Kingdee BOS platform: the base class of the plug-ins that its installer calls.
namespace Kingdee.BOS.Install.Core
{
    public abstract class AbstractKDInstaller
    {
        public Context Context { get; set; }

        public virtual void OnPostInstall(object s, AbstractKDInstaller e)
        {
        }
    }
}
