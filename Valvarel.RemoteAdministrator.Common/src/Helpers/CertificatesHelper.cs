/*
 * Manages the certificate that the services use for HTTPS. GeneratePfxFile creates a self-signed
 * certificate and writes it as a PFX file under the certificates folder, named by the certificate
 * Id. IsFileAcceptable checks a certificate file and fills the record's subject, validity and
 * host. UpdateAppSettings switches the three appsettings files and the stored mobile registration
 * links between http and https, pointing the remote and agent Kestrel sections at that same file.
 * RemoveFiles deletes the file, and IsHttpsEnable reports whether both remote and agent files
 * carry a certificate.
 */
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Common.Core;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System;
using System.Collections.Generic;
using System.Linq;
using Valvarel.RemoteAdministrator.Common.Security;

namespace Valvarel.RemoteAdministrator.Common.Helpers
{
    public static class CertificatesHelper
    {
        /// <summary>
        /// Generates the certificate which contains the public and private keys and dumps it to a file.
        /// </summary>
        /// <param name="certificate">Certificate object</param>
        /// <param name="culture">Culture string</param>
        /// <returns>Full file system path of certificate file</returns>
        public static string GeneratePfxFile(Models.Certificate certificate, string culture)
        {
            // Any failure, from key generation to the file write, is caught and returned as an
            // empty path, so callers must treat string.Empty as failure.
            try
            {
                // The 4096-bit key is the one carried by rootCert, the certificate that ends up in
                // the written file.
                using (var rsaPrivate = RSA.Create(4096))
                using (var rsa = RSA.Create(2048))
                {
                    var request = new CertificateRequest(certificate.Subject, rsaPrivate, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    // Marks the certificate as a certificate authority with no path-length limit,
                    // and flags the extension as critical.
                    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                    // The subject key identifier is derived from the request's public key, i.e.
                    // the 4096-bit key.
                    request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

                    // Validity comes from the certificate record; DateTimeOffset wraps each
                    // DateTime according to its Kind, using the local offset unless the Kind is
                    // Utc.
                    using (var rootCert = request.CreateSelfSigned(new DateTimeOffset(certificate.ValidFrom), new DateTimeOffset(certificate.ValidTo)))
                    {
                        var requestv2 = new CertificateRequest(certificate.Subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                        requestv2.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));

                        requestv2.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature, false));
                        var oidCollection = new OidCollection
                        {
                            new Oid("1.3.6.1.5.5.7.3.1")
                        };
                        requestv2.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(oidCollection, true));

                        requestv2.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(requestv2.PublicKey, false));
                        using (var rootCertv2 = rootCert)
                        {
                            // Reloads rootCert from an unprotected PFX export with the Exportable,
                            // MachineKeySet and PersistKeySet flags, so its private key can be
                            // exported again below.
                            var cert = new X509Certificate2(rootCertv2.Export(X509ContentType.Pfx), "", X509KeyStorageFlags.MachineKeySet
                                | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

                            // The file name is the certificate Id with no extension; RemoveFiles
                            // and UpdateAppSettings build the same path.
                            string path = Path.Combine(ValvarelWebHost.GetCertificatesPath(), certificate.Id.ToString());
                            // A null or empty stored password gives an unprotected PFX. Otherwise
                            // the stored value is decrypted with StringEncryptor and used to
                            // protect the file, so the record must hold the password in encrypted
                            // form.
                            byte[] certBytes = string.IsNullOrEmpty(certificate.Password) ? cert.Export(X509ContentType.Pfx) : cert.Export(X509ContentType.Pfx, Valvarel.RemoteAdministrator.Common.Security.StringEncryptor.Decrypt(certificate.Password, "ENCRYPTION_KEY_PLACEHOLDER"));
                            // WriteAllBytes replaces any earlier file for the same Id.
                            File.WriteAllBytes(path, certBytes);
                            return path;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Removes files related to certificate
        /// </summary>
        /// <param name="id">ID of certificate</param>
        public static void RemoveFiles(Guid id)
        {
            // Same path rule as GeneratePfxFile; a missing file is simply skipped.
            string path = Path.Combine(ValvarelWebHost.GetCertificatesPath(), id.ToString());

            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Checks if certificate if enable
        /// </summary>
        /// <returns></returns>
        public static bool IsHttpsEnable()
        {
            // The flag picks the file to read; throughout this class true is paired with the
            // remote settings and false with the agent settings.
            AppSettingsRemoteAndAgentObjects remoteAppSettingsObject = AppSettingsHelper.GetAppSettingsRemoteAndAgentObjects(true);
            AppSettingsRemoteAndAgentObjects agentAppSettingsObject = AppSettingsHelper.GetAppSettingsRemoteAndAgentObjects(false);

            // HTTPS counts as on only when both files load and both hold a Kestrel HTTPS
            // certificate; a certificate in just one of them gives false.
            return remoteAppSettingsObject != null && remoteAppSettingsObject.Kestrel != null && remoteAppSettingsObject.Kestrel.Endpoints.Https.Certificate != null &&
                   agentAppSettingsObject != null && agentAppSettingsObject.Kestrel != null && agentAppSettingsObject.Kestrel.Endpoints.Https.Certificate != null;
        }

        /// <summary>
        /// Updates appsettings to add or remove certificate
        /// </summary>
        /// <param name="context">Database Context</param>
        /// <param name="setEnable">Flag to set enable or disable</param>
        /// <param name="culture">Current culture of user</param>
        /// <param name="certificate">Certificate object</param>
        public static void UpdateAppSettings(ValvarelDbContext context, bool setEnable, string culture, Models.Certificate? certificate = null)
        {
            // The catch only rethrows, so errors reach the caller; any file already written before
            // a failure stays written.
            try
            {
                string certificatePath = string.Empty;
                string appSettingsPath = ValvarelWebHost.GetAppSettingsPath();
                string remoteAppSettingsPath = ValvarelWebHost.GetAppSettingsRemotePath();
                string agentAppSettingsPath = ValvarelWebHost.GetAppSettingsAgentPath();
                AppSettingsObjects appSettingsObject = AppSettingsHelper.GetAppSettingsObject();
                AppSettingsRemoteAndAgentObjects remoteAppSettingsObject = AppSettingsHelper.GetAppSettingsRemoteAndAgentObjects(true);
                AppSettingsRemoteAndAgentObjects agentAppSettingObject = AppSettingsHelper.GetAppSettingsRemoteAndAgentObjects(false);

                // If any of the three files fails to load, nothing is changed, either in the
                // database or on disk.
                if (appSettingsObject == null || remoteAppSettingsObject == null || agentAppSettingObject == null)
                {
                    return;
                }

                if (!setEnable)
                {
                    // With Kestrel null, NullValueHandling.Ignore removes the whole section from
                    // each written file.
                    appSettingsObject.Kestrel = null;
                    remoteAppSettingsObject.Kestrel = null;
                    agentAppSettingObject.Kestrel = null;

                    List<string> agentUrls = new List<string>();
                    List<string> urls = new List<string>();

                    // Each list is rebuilt and then assigned back, and it must be non-null, since
                    // foreach over a null list throws.
                    foreach (string item in appSettingsObject.Valvarel.AgentUrls)
                    {
                        if (item.StartsWith("https://"))
                        {
                            agentUrls.Add(item.Replace("https://", "http://"));
                        }
                        else
                        {
                            agentUrls.Add(item);
                        }
                    }

                    foreach (string item in appSettingsObject.Valvarel.Urls)
                    {
                        if (item.StartsWith("https://"))
                        {
                            urls.Add(item.Replace("https://", "http://"));
                        }
                        else
                        {
                            urls.Add(item);
                        }
                    }

                    appSettingsObject.Valvarel.AgentUrls = agentUrls;
                    appSettingsObject.Valvarel.Urls = urls;

                    if (appSettingsObject.Valvarel.UserAuthentication.Audience.StartsWith("https://"))
                    {
                        appSettingsObject.Valvarel.UserAuthentication.Audience = appSettingsObject.Valvarel.UserAuthentication.Audience.Replace("https", "http");
                    }

                    agentUrls = new List<string>();
                    urls = new List<string>();

                    // The remote file gets the same rewrite of its lists, and also of FrontendUrl,
                    // which only this model carries.
                    foreach (string item in remoteAppSettingsObject.Valvarel.AgentUrls)
                    {
                        if (item.StartsWith("https://"))
                        {
                            agentUrls.Add(item.Replace("https://", "http://"));
                        }
                        else
                        {
                            agentUrls.Add(item);
                        }
                    }

                    foreach (string item in remoteAppSettingsObject.Valvarel.Urls)
                    {
                        if (item.StartsWith("https://"))
                        {
                            urls.Add(item.Replace("https://", "http://"));
                        }
                        else
                        {
                            urls.Add(item);
                        }
                    }

                    // FrontendUrl may be absent from the file, so it is checked for null before
                    // StartsWith.
                    if (remoteAppSettingsObject.Valvarel.FrontendUrl != null && remoteAppSettingsObject.Valvarel.FrontendUrl.StartsWith("https://"))
                    {
                        remoteAppSettingsObject.Valvarel.FrontendUrl = remoteAppSettingsObject.Valvarel.FrontendUrl.Replace("https://", "http://");
                    }

                    remoteAppSettingsObject.Valvarel.AgentUrls = agentUrls;
                    remoteAppSettingsObject.Valvarel.Urls = urls;

                    agentUrls = new List<string>();
                    urls = new List<string>();

                    // The agent file gets the same rewrite of its two lists.
                    foreach (string item in agentAppSettingObject.Valvarel.AgentUrls)
                    {
                        if (item.StartsWith("https://"))
                        {
                            agentUrls.Add(item.Replace("https://", "http://"));
                        }
                        else
                        {
                            agentUrls.Add(item);
                        }
                    }

                    foreach (string item in agentAppSettingObject.Valvarel.Urls)
                    {
                        if (item.StartsWith("https://"))
                        {
                            urls.Add(item.Replace("https://", "http://"));
                        }
                        else
                        {
                            urls.Add(item);
                        }
                    }

                    agentAppSettingObject.Valvarel.AgentUrls = agentUrls;
                    agentAppSettingObject.Valvarel.Urls = urls;

                    // Stored mobile registration links are switched the same way and saved before
                    // any settings file is written, so a later write failure leaves the database
                    // already changed.
                    var mobileRegisterLinks = context.MobileRegisterLinks.AsQueryable();

                    if (mobileRegisterLinks.Any())
                    {
                        foreach (var link in mobileRegisterLinks)
                        {
                            if (link.Link.StartsWith("https://"))
                            {
                                link.Link = link.Link.Replace("https://", "http://");
                            }
                        }
                        context.SaveChanges();
                    }
                }
                else if (certificate != null && !string.IsNullOrEmpty(certificate.Host))
                {
                    List<string> agentUrls = new List<string>();
                    List<string> urls = new List<string>();

                    foreach (string item in appSettingsObject.Valvarel.AgentUrls)
                    {
                        if (item.StartsWith("http://"))
                        {
                            agentUrls.Add(item.Replace("http://", "https://"));
                        }
                        else
                        {
                            agentUrls.Add(item);
                        }
                    }

                    foreach (string item in appSettingsObject.Valvarel.Urls)
                    {
                        if (item.StartsWith("http://"))
                        {
                            urls.Add(item.Replace("http://", "https://"));
                        }
                        else
                        {
                            urls.Add(item);
                        }
                    }

                    appSettingsObject.Valvarel.AgentUrls = agentUrls;
                    appSettingsObject.Valvarel.Urls = urls;

                    if (appSettingsObject.Valvarel.UserAuthentication.Audience.StartsWith("http://"))
                    {
                        appSettingsObject.Valvarel.UserAuthentication.Audience = appSettingsObject.Valvarel.UserAuthentication.Audience.Replace("http", "https");
                    }

                    agentUrls = new List<string>();
                    urls = new List<string>();

                    // Same rewrite for the remote file's lists; FrontendUrl follows, then the
                    // Kestrel section.
                    foreach (string item in remoteAppSettingsObject.Valvarel.AgentUrls)
                    {
                        if (item.StartsWith("http://"))
                        {
                            agentUrls.Add(item.Replace("http://", "https://"));
                        }
                        else
                        {
                            agentUrls.Add(item);
                        }
                    }

                    foreach (string item in remoteAppSettingsObject.Valvarel.Urls)
                    {
                        if (item.StartsWith("http://"))
                        {
                            urls.Add(item.Replace("http://", "https://"));
                        }
                        else
                        {
                            urls.Add(item);
                        }
                    }

                    if (remoteAppSettingsObject.Valvarel.FrontendUrl != null && remoteAppSettingsObject.Valvarel.FrontendUrl.StartsWith("http://"))
                    {
                        remoteAppSettingsObject.Valvarel.FrontendUrl = remoteAppSettingsObject.Valvarel.FrontendUrl.Replace("http://", "https://");
                    }

                    remoteAppSettingsObject.Valvarel.AgentUrls = agentUrls;
                    remoteAppSettingsObject.Valvarel.Urls = urls;

                    // A missing Kestrel section is created with Endpoints and Https already built,
                    // so the certificate check below can reach them.
                    if (remoteAppSettingsObject.Kestrel == null)
                    {
                        remoteAppSettingsObject.Kestrel = new Kestrel();
                    }

                    // An endpoint that already has a certificate is left as it is, so its URL,
                    // path and password are not replaced by this certificate's.
                    if (remoteAppSettingsObject.Kestrel.Endpoints.Https.Certificate == null)
                    {
                        int port = ValvarelWebHost.GetFrontendUrlPort();
                        if (port == 0)
                        {
                            port = ValvarelWebHost.GetValvarelPort(null);
                        }
                        // Points Kestrel at the PFX file that GeneratePfxFile writes for this Id.
                        certificatePath = Path.Combine(ValvarelWebHost.GetCertificatesPath(), $"{certificate.Id}");

                        remoteAppSettingsObject.Kestrel.Endpoints.Https.Url = string.IsNullOrEmpty(certificate.Host) ? $"https://*:{port}" : $"https://{certificate.Host}:{port}";

                        // A password-protected PFX can only be opened with its password, so the
                        // stored value is decrypted and written into the settings file; a null
                        // password is written as an empty string.
                        remoteAppSettingsObject.Kestrel.Endpoints.Https.Certificate = new CertificateProperty()
                        {
                            Path = certificatePath,
                            Password = certificate.Password == null ? "" : Valvarel.RemoteAdministrator.Common.Security.StringEncryptor.Decrypt(certificate.Password, "ENCRYPTION_KEY_PLACEHOLDER")
                        };
                    }

                    agentUrls = new List<string>();
                    urls = new List<string>();

                    // Same rewrite for the agent file's lists before its own Kestrel section is
                    // set.
                    foreach (string item in agentAppSettingObject.Valvarel.AgentUrls)
                    {
                        if (item.StartsWith("http://"))
                        {
                            agentUrls.Add(item.Replace("http://", "https://"));
                        }
                        else
                        {
                            agentUrls.Add(item);
                        }
                    }

                    foreach (string item in agentAppSettingObject.Valvarel.Urls)
                    {
                        if (item.StartsWith("http://"))
                        {
                            urls.Add(item.Replace("http://", "https://"));
                        }
                        else
                        {
                            urls.Add(item);
                        }
                    }

                    agentAppSettingObject.Valvarel.AgentUrls = agentUrls;
                    agentAppSettingObject.Valvarel.Urls = urls;

                    // Same creation rule as for the remote file.
                    if (agentAppSettingObject.Kestrel == null)
                    {
                        agentAppSettingObject.Kestrel = new Kestrel();
                    }

                    if (agentAppSettingObject.Kestrel.Endpoints.Https.Certificate == null)
                    {
                        certificatePath = Path.Combine(ValvarelWebHost.GetCertificatesPath(), $"{certificate.Id}");
                        // The agent endpoint takes its port from the agent service's host-and-port
                        // string rather than from the frontend URL.
                        string hostPath = ValvarelWebHost.GetAgentServiceHostAndPort();
                        int port = ValvarelWebHost.GetValvarelPort(hostPath);

                        if (port == 0)
                        {
                            string[] result = hostPath.Split(new char[] { ':', '/' });
                            string p = result[result.Length - 1];
                            agentAppSettingObject.Kestrel.Endpoints.Https.Url = string.IsNullOrEmpty(certificate.Host) ? "https://*:" + p : "https://" + certificate.Host + ":" + p;
                        }
                        else
                        {
                            // Otherwise the derived port is used in the same pattern as for the
                            // remote endpoint.
                            agentAppSettingObject.Kestrel.Endpoints.Https.Url = string.IsNullOrEmpty(certificate.Host) ? $"https://*:{port}" : $"https://{certificate.Host}:{port}";
                        }

                        agentAppSettingObject.Kestrel.Endpoints.Https.Certificate = new CertificateProperty()
                        {
                            Path = certificatePath,
                            Password = certificate.Password == null ? "" : Valvarel.RemoteAdministrator.Common.Security.StringEncryptor.Decrypt(certificate.Password, "ENCRYPTION_KEY_PLACEHOLDER")
                        };
                    }

                    // As in the disable branch, the links are saved before the settings files are
                    // written.
                    var mobileRegisterLinks = context.MobileRegisterLinks.AsQueryable();

                    if (mobileRegisterLinks.Any())
                    {
                        foreach (var link in mobileRegisterLinks)
                        {
                            if (link.Link.StartsWith("http://"))
                            {
                                link.Link = link.Link.Replace("http://", "https://");
                            }
                        }
                        context.SaveChanges();
                    }
                }
                else
                {
                    // Enabling without a certificate, or with an empty Host, ends here and leaves
                    // the files and the database untouched.
                    return;
                }

                // The three files are written in order (main, remote, agent), each overwritten
                // whole with unindented JSON from SerializeObject, so existing formatting is not
                // kept.
                using (StreamWriter file = new StreamWriter(appSettingsPath, false))
                {
                    string asObject = Newtonsoft.Json.JsonConvert.SerializeObject(appSettingsObject);
                    file.Write(asObject);
                }

                using (StreamWriter file = new StreamWriter(remoteAppSettingsPath, false))
                {
                    string asObject = Newtonsoft.Json.JsonConvert.SerializeObject(remoteAppSettingsObject);
                    file.Write(asObject);
                }

                using (StreamWriter file = new StreamWriter(agentAppSettingsPath, false))
                {
                    string asObject = Newtonsoft.Json.JsonConvert.SerializeObject(agentAppSettingObject);
                    file.Write(asObject);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Checks if certificate file is acceptable
        /// </summary>
        /// <param name="filePath">Certificate path</param>
        /// <param name="password">certificate password</param>
        /// <param name="certificate">Certificate object</param>
        /// <returns>Flag if certificate is acceptable</returns>
        public static bool IsFileAcceptable(string filePath, string password, Models.Certificate certificate)
        {
            string certPassword = password;
            // The file counts as acceptable if either loader below opens it with the given
            // password.
            bool isFileValidWithPrivateKey = false;
            bool isFileValidWithoutPrivateKey = false;

            try
            {
                // A successful load also writes into the passed certificate: Subject from the file
                // and Host set to "*".
                X509Certificate cert = new X509Certificate(filePath, certPassword);
                certificate.Subject = cert.Subject;
                certificate.Host = "*";
                isFileValidWithoutPrivateKey = true;
            }
            catch (CryptographicException cry)
            {
                if ((cry.HResult & 0xFFFF) == 0x56)
                {
                    isFileValidWithoutPrivateKey = false;
                }
            }

            // Only CryptographicException is caught in either block; any other exception leaves
            // the method.
            try
            {
                // X509Certificate2 also exposes NotBefore and NotAfter, so this second load
                // overwrites Subject and fills both validity dates.
                X509Certificate2 cert = new X509Certificate2(filePath, certPassword);
                certificate.Subject = cert.Subject;
                // NotAfter and NotBefore are local times; the database stores UTC.
                certificate.ValidTo = cert.NotAfter.ToUniversalTime();
                certificate.ValidFrom = cert.NotBefore.ToUniversalTime();
                certificate.Host = "*";
                isFileValidWithPrivateKey = true;
            }
            catch (CryptographicException cry)
            {
                if ((cry.HResult & 0xFFFF) == 0x56)
                {
                    isFileValidWithPrivateKey = false;
                }
            }

            // Returns true when either load succeeded; the certificate record keeps whatever
            // fields the successful loads set.
            return isFileValidWithoutPrivateKey || isFileValidWithPrivateKey;
        }
    }
}
