// Stand-in for the service's library MIRIVO.Sys.Basic: the base class of every module it loads.
namespace MIRIVO.Sys.Basic
{
    public abstract class BaseEntry
    {
        /// <summary>
        /// Called by the service when it stops the module.
        /// </summary>
        public abstract void Terminated();
    }
}
