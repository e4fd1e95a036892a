/*
 * Lists the licence states that status reports and the licence window display.
 */
namespace MIROREX.Licence
{
    public enum LicState { None, Invalid, Ok, Warn, Grace, Expired, Clock, NeedOnline }
}
