/*
 * Builds localized email bodies by loading an HTML file from the Templates folder under the
 * application base directory and filling its single {0} placeholder. Both methods follow the same
 * steps: pick the file by culture, check that it exists, read it, then format it.
 */
namespace Valvarel.RemoteAdministrator.Helpers;
public class EmailTemplateHelper
{
    public async static Task<string> GetVerificationEmailTemplateAsync(string culture, string verificationCode)
    {
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string templatePath;

        // Only the exact string "en" selects the English file. Any other value, including null or
        // "en-US", falls back to the _tr template.
        if (culture == "en")
        {
            templatePath = Path.Combine(baseDir, "Templates", "VerificationTemplate_en.html");
        }
        else
        {
            templatePath = Path.Combine(baseDir, "Templates", "VerificationTemplate_tr.html");
        }

        if (!File.Exists(templatePath))
        {
            throw new FileNotFoundException("Email template not found: " + templatePath);
        }

        string template = await File.ReadAllTextAsync(templatePath);

        // The template is a composite format string, so literal braces in its HTML or CSS must be
        // doubled, or string.Format throws FormatException.
        return string.Format(template, verificationCode);
    }

    public async static Task<string> GetResetPasswordTemplateAsync(string culture, string resetLink)
    {
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string templatePath;

        if (culture == "en")
        {
            templatePath = Path.Combine(baseDir, "Templates", "ResetPasswordTemplate_en.html");
        }
        else
        {
            templatePath = Path.Combine(baseDir, "Templates", "ResetPasswordTemplate_tr.html");
        }

        if (!File.Exists(templatePath))
        {
            throw new FileNotFoundException("Email template not found: " + templatePath);
        }

        string template = await File.ReadAllTextAsync(templatePath);

        return string.Format(template, resetLink);
    }
}
