/*
 * Fixed edition flags; IsPrivate makes license status report free and unlimited.
 */
namespace PasswortSafe.Server.Security;

public static class Edition
{
    public const bool IsTrial = false;
    public static readonly bool IsPrivate = true;
}
