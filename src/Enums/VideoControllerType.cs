/*
 * Kinds of video controller, numbered from zero in declared order.
 */
namespace MIRIVO.Sys.DisplayControl.Enums
{
    public enum VideoControllerType
    {
        Intel=0,
        AMD,
        Unknown
    }
}
