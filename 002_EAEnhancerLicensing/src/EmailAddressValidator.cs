using System.Net.Mail;

namespace EAEnhancer.Licensing;

/// <summary>
/// An address is valid when it parses as a single mailbox with nothing around it, and its domain
/// has at least one dot.
/// </summary>
public static class EmailAddressValidator
{
    public static bool IsValid(string email)
    {
        string trimmed = email.Trim();
        if (trimmed.Length > 254 || !MailAddress.TryCreate(trimmed, out MailAddress? address))
            return false;

        return address.Address == trimmed && address.DisplayName.Length == 0 && address.Host.Contains('.');
    }
}
