/*
 * Provides the security helpers behind power activities. It checks whether the current SharePoint
 * user is a designer, signs scripts, and encrypts and decrypts strings with the RSA key held in
 * PowerActivityStore. Each cryptographic call runs with elevated privileges, loads the stored key
 * into a machine-store provider that is not persisted, and clears it afterwards. ValidateUser
 * checks a domain login by impersonation, trying the password first as given and then as an
 * encrypted value.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GalvaTro.Nintex.Helper
{
    public class PowerActivityUtility
    {
        /// <summary>
        /// Returns true when the current login, without any provider prefix, matches a key of the
        /// designers dictionary case-insensitively.
        /// </summary>
        public static bool EnsureDesignRight()
        {
            string login = SPContext.Current.Web.CurrentUser.LoginName;

            Dictionary<string, string> users = PowerActivityStore.GetStore().PowerActivityDesigners;

            //remove provider name from login
            if (login.Contains('|'))
            {
                // For a login such as "a|b" only "b" is kept. With more than one '|', only the
                // second segment is used.
                string[] token = login.Split('|');
                login = token[1];
            }

            if (users.Where(u => u.Key.ToUpper() == login.ToUpper()).Count() == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Throws UnauthorizedAccessException for non-designers before any key is touched.
        /// Otherwise it returns the Base64 RSA-SHA1 signature of the script concatenated with
        /// debugUrl, so changing either value invalidates the signature.
        /// </summary>
        public static string SignScript(string script, string debugUrl)
        {
            if (!EnsureDesignRight())
            {
                throw new UnauthorizedAccessException(PowerActivityConstants.AccessDeniedMessage);
            }

            string signed = null;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                RSACryptoServiceProvider rsa = null;
                try
                {
                    string signData = script;
                    if (!String.IsNullOrEmpty(debugUrl))
                    {
                        signData += debugUrl;
                    }

                    rsa = new RSACryptoServiceProvider(
                                new CspParameters
                                    {
                                        Flags =
                                            CspProviderFlags.
                                                UseMachineKeyStore
                                    });
                    // Keeps the imported key from persisting in the machine key store once the
                    // provider is released.
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportCspBlob(PowerActivityStore.GetStore().SigningKey);
                    var sha = new SHA1CryptoServiceProvider();
                    byte[] data = rsa.SignData(Encoding.UTF8.GetBytes(signData), sha);
                    signed = Convert.ToBase64String(data);
                }
                finally
                {
                    if (rsa != null)
                    {
                        // Runs even when signing throws, so the key material is released on every
                        // path.
                        rsa.Clear();
                    }
                }
            });

            return signed;
        }

        /// <summary>
        /// Encrypts the UTF-8 bytes with the stored key using OAEP padding and returns Base64
        /// without the encrypted-value prefix. Because this is a single RSA operation, input longer
        /// than the key's OAEP limit fails.
        /// </summary>
        internal static string EncryptString(string str)
        {
            string encString = null;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                RSACryptoServiceProvider rsa = null;
                try
                {
                    rsa = new RSACryptoServiceProvider(
                                new CspParameters
                                    {
                                        Flags =
                                            CspProviderFlags.
                                                UseMachineKeyStore
                                    });
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportCspBlob(PowerActivityStore.GetStore().SigningKey);
                    byte[] data = rsa.Encrypt(Encoding.UTF8.GetBytes(str), true);
                    encString = Convert.ToBase64String(data);
                }
                finally
                {
                    if (rsa != null)
                    {
                        rsa.Clear();
                    }
                }
            });

            return encString;
        }

        internal static string DecryptString(string str)
        {
            string decString = null;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                RSACryptoServiceProvider rsa = null;
                try
                {
                    rsa = new RSACryptoServiceProvider(
                                new CspParameters
                                    {
                                        Flags =
                                            CspProviderFlags.
                                                UseMachineKeyStore
                                    });
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportCspBlob(PowerActivityStore.GetStore().SigningKey);
                    // Every occurrence of the prefix is removed, not only a leading one.
                    // Decryption uses OAEP to match EncryptString.
                    byte[] data = rsa.Decrypt(Convert.FromBase64String(str.Replace(PowerActivityConstants.PrefixEncryptedString, "")), true);
                    decString = Encoding.UTF8.GetString(data);
                }
                finally
                {
                    if (rsa != null)
                    {
                        rsa.Clear();
                    }
                }
            });

            return decString;
        }

        internal static bool ValidateUser(string userName, string password,
            out string errorMessage)
        {
            bool validatedResult = false;
            errorMessage = null;
            string[] userToken = null;

            try
            {
                userToken = userName.Split('\\');
                if (userToken.Length != 2)
                {
                    throw new ArgumentException("Domain is missing!");
                }

                // Impersonator is given the user part first and the domain second.
                using (new Impersonator(userToken[1], userToken[0], password))
                {
                    validatedResult = true;
                }
            }
            catch
            {
                // If the first attempt fails for any reason, the password is retried as an
                // encrypted value. A failure here, including a decryption error, yields false with
                // a generic message.
                try
                {
                    // The domain check is repeated because the first failure may have come from
                    // the check itself.
                    if (userToken == null || userToken.Length != 2)
                    {
                        throw new ArgumentException("Domain is missing!");
                    }

                    using (new Impersonator(userToken[1], userToken[0], DecryptString(password)))
                    {
                        validatedResult = true;
                    }
                }
                catch
                {
                    validatedResult = false;
                    errorMessage = "Invalid User or Password!";
                }
            }

            return validatedResult;
        }
    }
}
