/*
 * Decides how a file is validated and records that choice in the registry. CVlibrary asks
 * FileValidator for the file's trust status and, if that fails, checks each catalog file that
 * signs it. GetSecurityInfoFromFile uses the outcome to mark a SecurityInfo as DigitalSignature.
 * WriteSecurityInfoToRegistry stores the type, the selection method and
 * RequestDispatcher.clientID, plus the DpApiValue bytes for user consent only. GetSHA256Hash
 * returns the file's SHA-256 digest.
 */
using Evritra.CertificateValidation;
using Microsoft.Win32;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TrustStatus = Evritra.CertificateValidation.TrustStatus;


namespace ThinkKBDAddin.Entry.Agents
{
    /// <summary>
    /// Plain data holder whose setters store values as given, with no checking.
    /// </summary>
    public class SecurityInfo
    {
        private SecurtityType _type;
        /// <summary>
        /// Verification Method
        /// </summary>
        public SecurtityType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        private string _signatureName;
        /// <summary>
        /// If the target is dll, the signature name is the Description field of DLL,else if the target is ThinkKbdStreaming.Exe or ThinkKbdStreamingUI.exe, the signature name is the file name of the target.
        /// </summary>
        public string SignatureName
        {
            get { return _signatureName; }
            set { _signatureName = value; }
        }

        private byte[] _SHA256HashValue;
        /// <summary>
        /// SHA256 HashCode, when the type is HashCheck, the Data contains the value of SHA256HashValue.
        /// </summary>
        public byte[] SHA256HashValue
        {
            get { return _SHA256HashValue; }
            set { _SHA256HashValue = value; }
        }

        private byte[] _dpApiValue;
        /// <summary>
        /// Dp api returned by user verification
        /// </summary>
        public byte[] DpApiValue
        {
            get { return _dpApiValue; }
            set { _dpApiValue = value; }
        }

        private SelectApplicationMethod _selectApplicationMethod;
        /// <summary>
        /// SelectApplicationMethod;
        /// </summary>
        public SelectApplicationMethod SelectApplicationMethod
        {
            get { return _selectApplicationMethod; }
            set { _selectApplicationMethod = value; }
        }
    }

    class FileSecurityAgent
    {
        /// <summary>
        /// Registry value names written by WriteSecurityInfoToRegistry.
        /// </summary>
        readonly string ValidationTypeKey = "ValidationType";
        readonly string SelectApplicationMethod = "SelectApplicationMethod";
        readonly string ClientID = "ClientID";
        readonly string ValidationInfo = "ValidationInfo";


        /// <summary>
        /// Sets Type to DigitalSignature only when CVlibrary passes; otherwise Type keeps whatever
        /// the caller set. CVlibrary catches its own exceptions, so a file that fails validation
        /// still returns true. False comes only from an exception here, such as a null securityInfo
        /// for a validated file.
        /// </summary>
        public bool GetSecurityInfoFromFile(string filePath, ref SecurityInfo securityInfo)
        {
            bool result = true;
            try
            {
                if (CVlibrary(filePath))
                {
                    securityInfo.Type = SecurtityType.DigitalSignature;
                }
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// With a null key nothing is written, and true is still returned. ValidationInfo is
        /// written only for UserConsent, so a key that held a UserConsent entry keeps its old
        /// ValidationInfo after the type changes.
        /// </summary>
        public bool WriteSecurityInfoToRegistry(ref RegistryKey key, SecurityInfo securityInfo)
        {
            bool result = true;
            if (null != key)
            {
                // The enum is stored as its integer value.
                key.SetValue(ValidationTypeKey, (int)securityInfo.Type);
                key.SetValue(SelectApplicationMethod, securityInfo.SelectApplicationMethod);
                key.SetValue(ClientID, RequestDispatcher.clientID);
                if (securityInfo.Type == SecurtityType.UserConsent)
                    key.SetValue(ValidationInfo, securityInfo.DpApiValue);
            }

            return result;
        }

        /// <summary>
        /// Reads the whole file through a stream. Exceptions such as a missing file are not caught
        /// here and reach the caller.
        /// </summary>
        public byte[] GetSHA256Hash(string filePath)
        {
            using (var sha256 = SHA256.Create())
            using (var stream = System.IO.File.OpenRead(filePath))
            {
                return sha256.ComputeHash(stream);
            }
        }

        /// <summary>
        /// Returns true when the file itself has SUCCESS trust status, and otherwise when any
        /// catalog file listed by IsCatalogSigned has it. IsCatalogSigned runs even when the first
        /// check already succeeds. A null catalog array, or any exception, gives false.
        /// </summary>
        public bool CVlibrary(string filePath)
        {
            try
            {
                TrustStatus trustStatus = FileValidator.GetTrustStatus(filePath);
                string[] catalogSignatures;
                FileValidator.IsCatalogSigned(filePath, out catalogSignatures);
                if (trustStatus == TrustStatus.SUCCESS)
                {
                    return true;
                }
                else
                {
                    foreach (var catalogFile in catalogSignatures)
                    {
                        TrustStatus trustStatusFromCat = FileValidator.GetTrustStatus(catalogFile);
                        if (trustStatusFromCat == TrustStatus.SUCCESS)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
