/*
 * Sends HTML email over SMTP, either with server and account details passed by the caller or with
 * defaults kept in static fields. The defaults are set through SetDefaults, either directly or
 * from the stored mail setting, whose password is decrypted first. The shorter overloads fill in
 * empty attachments, null or comma-joined CC and BCC lists, or the stored defaults. They then call
 * one synchronous Send or one SendAsync, which builds the MailMessage and SmtpClient. Both of
 * these read SSL and port from the static defaults, so SetDefaults matters even for calls that
 * pass every address explicitly.
 */
using System.Net;
using System.Net.Mail;
using Valvarel.RemoteAdministrator.Extensions;
using weltaRel.ExceptionHandler;
using Newtonsoft.Json;
using Valvarel.RemoteAdministrator.Common.Security;

namespace Valvarel.RemoteAdministrator.Helpers;

/// <summary>
/// Static SMTP sender; the public methods return false on failure instead of throwing, except when
/// defaults are missing.
/// </summary>
public static class MailSender
{
    /// <summary>
    /// These defaults are shared by every caller in the process. The string fields stay null until
    /// SetDefaults runs, and the default-address overloads check for that. SSL and port start as
    /// false and 0 and are read by every send.
    /// </summary>
    private static string _defaultMailServer;
    private static string _defaultAccountName;
    private static string _defaultAccountPassword;
    private static string _defaultMailFrom;
    private static bool _defaultSsl;
    private static int _defaultPort;

    /// <summary>
    /// Overwrites all six defaults together. Passing null for any string makes the default-address
    /// overloads throw until SetDefaults is called again.
    /// </summary>
    public static void SetDefaults(string mailServer, string accountName, string accountPassword, string mailFrom, bool ssl, int port)
    {
        _defaultMailServer = mailServer;
        _defaultAccountName = accountName;
        _defaultAccountPassword = accountPassword;
        _defaultMailFrom = mailFrom;
        _defaultSsl = ssl;
        _defaultPort = port;
    }

    /// <summary>
    /// The defaults from the stored MailInformation setting (password kept encrypted), as
    /// Settings' setMailSettings sets them; none when no setting is stored.
    /// </summary>
    public static void SetDefaults(Valvarel.RemoteAdministrator.Models.ValvarelDbContext context)
    {
        var setting = context.Settings.FirstOrDefault(x => x.Key == "MailInformation");
        var mail = setting == null ? null : JsonConvert.DeserializeObject<Valvarel.RemoteAdministrator.Models.MailInformation>(setting.Value);
        if (mail != null)
        {
            // The stored mail address is used both as the account and as the From value, so Send
            // builds From with that address as its own display name.
            SetDefaults(mail.MailServer, mail.MailAddress, StringEncryptor.Decrypt(mail.MailPassword, "ENCRYPTION_KEY_PLACEHOLDER"),
                mail.MailAddress, mail.Ssl, mail.Port);
        }
    }

    public static bool Send(string mailServer, string accountName, string accountPassword,
        string mailFrom, string mailTo, string mailSubject,
        string mailContent, string culture,
        params Attachment[] attachments)
    {
        var succeeded = false;

        // MailAddress and To.Add reject null, empty or malformed addresses inside this try, so a
        // bad accountName or mailTo ends as false rather than as a thrown exception.
        try
        {
            // mailFrom is used as the display name, while the address always comes from
            // accountName.
            var mail = new MailMessage
            {
                From = string.IsNullOrEmpty(mailFrom) ? new MailAddress(accountName) : new MailAddress(accountName, mailFrom),
                Subject = mailSubject,
                Body = mailContent,
                IsBodyHtml = true
            };

            // mailTo may itself be a comma-separated list, which is parsed the same way as the CC
            // list in SendAsync.
            mail.To.Add(mailTo);
            foreach (var attachment in attachments)
            {
                mail.Attachments.Add(attachment);
            }

            var email = new SmtpClient
            {
                DeliveryMethod = SmtpDeliveryMethod.Network,
                Host = mailServer,
                UseDefaultCredentials = false,
                Credentials = new NetworkCredential(accountName, accountPassword)
            };

            // SSL and port always come from SetDefaults, even when server and account are passed
            // in explicitly.
            email.EnableSsl = _defaultSsl;
            // A port of zero or less keeps SmtpClient's default port.
            if (_defaultPort > 0)
            {
                email.Port = _defaultPort;
            }
            // Blocks the calling thread until the server accepts or rejects the message; an
            // SmtpException from here lands in the catch.
            email.Send(mail);

            succeeded = true;
        }
        catch (Exception ex)
        {
            // The exception is passed to GetExceptionMessage with the language derived from
            // culture, and the result is discarded, so succeeded stays false.
            ex.GetExceptionMessage(culture.GetLanguageEnum());
        }

        return succeeded;
    }

    public static async Task<bool> SendAsync(string mailServer, string accountName, string accountPassword,
        string mailFrom, string mailTo, string mailSubject,
        string mailContent, string ccList, string bccList, string culture,
        params Attachment[] attachments)
    {
        var succeeded = false;

        try
        {
            var mail = new MailMessage
            {
                From = string.IsNullOrEmpty(mailFrom) ? new MailAddress(accountName) : new MailAddress(accountName, mailFrom),
                Subject = mailSubject,
                Body = mailContent,
                IsBodyHtml = true
            };

            if (!string.IsNullOrEmpty(ccList))
            {
                // MailAddressCollection.Add accepts a comma-separated list, which is why the
                // overload below joins with commas.
                mail.CC.Add(ccList);
            }

            if (!string.IsNullOrEmpty(bccList))
            {
                mail.Bcc.Add(bccList);
            }
            
            mail.To.Add(mailTo);
            foreach (var attachment in attachments)
            {
                mail.Attachments.Add(attachment);
            }

            var emailClient = new SmtpClient
            {
                DeliveryMethod = SmtpDeliveryMethod.Network,
                Host = mailServer,
                UseDefaultCredentials = false,
                Credentials = new NetworkCredential(accountName, accountPassword)
            };

            try
            {
                emailClient.EnableSsl = _defaultSsl;
                // As in the synchronous Send, a port of zero or less keeps SmtpClient's default port.
                if (_defaultPort > 0)
                {
                    emailClient.Port = _defaultPort;
                }
                await emailClient.SendMailAsync(mail);

                succeeded = true;
            }
            catch (Exception ex)
            {
                succeeded = false;
                ex.GetExceptionMessage(culture.GetLanguageEnum());
            }
        }
        catch (Exception ex)
        {
            ex.GetExceptionMessage(culture.GetLanguageEnum());
        }

        return succeeded;
    }

    public static bool Send(string mailServer, string accountName, string accountPassword,
        string mailFrom, string mailTo, string mailSubject,
        string mailContent, string culture)
    {
        // Passes an empty array rather than null, so the attachment loop in the core Send adds
        // nothing.
        return Send(mailServer, accountName, accountPassword, mailFrom, mailTo, mailSubject, mailContent, culture, new Attachment[] { });
    }

    public static bool Send(string mailTo, string mailSubject, string mailContent, string culture)
    {
        return Send(mailTo, mailSubject, mailContent, culture, new Attachment[] { });
    }

    public static bool Send(string mailTo, string mailSubject, string mailContent, string culture, params Attachment[] attachments)
    {
        // The port is not checked here, unlike the async default overload, because Send handles a
        // non-positive port.
        if (_defaultMailServer == null || _defaultAccountName == null ||
            _defaultAccountPassword == null || _defaultMailFrom == null)
        {
            // Only null is checked here. Empty strings pass through and fail later inside Send,
            // which then returns false.
            throw new InvalidOperationException("Default values have not been set yet. Invoke 'SetDefaults' prior to send mail.");
        }
        return Send(_defaultMailServer, _defaultAccountName, _defaultAccountPassword, _defaultMailFrom,
            mailTo, mailSubject, mailContent, culture, attachments);
    }

    public static async Task<bool> SendAsync(string mailServer, string accountName, string accountPassword,
        string mailFrom, string mailTo, string mailSubject,
        string mailContent, string culture)
    {
        // Null CC and BCC fail both IsNullOrEmpty checks in the core SendAsync, so no copies are
        // added.
        return await SendAsync(mailServer, accountName, accountPassword, mailFrom, mailTo, mailSubject, mailContent, null, null, culture);
    }

    public static async Task<bool> SendAsync(string mailTo, string mailSubject, string mailContent, string culture, List<string> ccList = null, List<string> bccList = null)
    {
        // ccList and bccList are List<string>, so this resolves to the list-taking overload below
        // rather than to the string-based core SendAsync.
        return await SendAsync(mailTo, mailSubject, mailContent, ccList, bccList, culture, new Attachment[] { });
    }

    public static async Task<bool> SendAsync(string mailTo, string mailSubject, string mailContent, List<string> ccList, List<string> bccList, string culture, params Attachment[] attachments)
    {
        if (_defaultMailServer == null || _defaultAccountName == null ||
            _defaultAccountPassword == null || _defaultMailFrom == null || _defaultPort <= 0)
        {
            // Unlike the synchronous default Send, a port of zero or less throws here. Defaults
            // set with port 0 therefore work for Send but not for this SendAsync.
            throw new InvalidOperationException("Default values have not been set yet. Invoke 'SetDefaults' prior to send mail.");
        }

        // Joins the list into the comma-separated form that MailAddressCollection.Add parses. For
        // example, entries "a" and "b" become "a,b", and a null list becomes empty, so no CC or
        // BCC is added.
        var ccListStr = ccList == null ? string.Empty : string.Join(",", ccList);
        var bccListStr = bccList == null ? string.Empty : string.Join(",", bccList);

        return await SendAsync(_defaultMailServer, _defaultAccountName, _defaultAccountPassword, _defaultMailFrom,
            mailTo, mailSubject, mailContent, ccListStr, bccListStr, culture, attachments);
    }
}
