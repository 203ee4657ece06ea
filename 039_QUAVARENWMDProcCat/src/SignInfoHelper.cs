/*
 * Reads the organization name from the certificate that signed an executable, returning an empty
 * string on any failure.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace QUAVAREN.WMD.ProcCat
{
    public class SignInfoHelper
    {
        /// <summary>
        /// 方法可以获取指定文件的签名信息（可执行文件的数字签名信息）
        /// </summary>
        public static string GetProcessSignatureCompany(string filepath)
        {
            try
            {
                // CreateFromSignedFile throws for unsigned or unreadable files, and the catch
                // turns that into an empty string.
                X509Certificate publicKey = X509Certificate.CreateFromSignedFile(filepath);
                X509Certificate2 cert = new X509Certificate2(publicKey);

                string companyName = GetOrganizationFromSubject(cert.Subject);
                return companyName ?? "";
            }
            catch (Exception)
            {
            }
            return "";
        }

        private static string GetOrganizationFromSubject(string subject)
        {
            if (string.IsNullOrEmpty(subject)) return null;

            // Returns the first O= part of the subject. Example: "CN=App, O=Example Org, C=US"
            // gives "Example Org". OU= parts don't match because they begin with OU.
            var parts = subject.Split(',');
            foreach (var part in parts)
            {
                string trimmedPart = part.Trim();
                if (trimmedPart.StartsWith("O=", StringComparison.OrdinalIgnoreCase))
                {
                    return trimmedPart.Substring(2).TrimStart('=').Trim();
                }
            }
            return null;
        }

        public static string GetProcessSignaturesByName(string processName)
        {
            try
            {
                // Uses the first process with that name. A failure reading MainModule falls into
                // the catch and gives an empty string.
                var process = Process.GetProcessesByName(processName).FirstOrDefault();
                if (process != null)
                {
                    return GetProcessSignatureCompany(process.MainModule.FileName);
                }
            }
            catch (Exception)
            {
            }
            return "";
        }
    }
}
