/*
 * Serves one local HTTP request for certificate work. The constructor parses the query string and
 * the request body into name/value collections. When the HTTP method matches a string-table value,
 * it also copies body values into fields. Handle then chooses a path from the HTTP method and the
 * `method` body field: it returns status text, the certificate list or a registry value, produces
 * login or signature bytes, verifies hashes, or extracts text from documents. Login and Sign look
 * up a certificate by thumbprint and read license operation details using a challenge. Both run
 * under a 30-second timer that ends the process if it fires first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Web;
using System.Web.Script.Serialization;
using Velvetra.Dordelin.Commons;
using Velvetra.Dordelin.License;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace App.Certificates
{
    /// <summary>
    /// Each instance holds the state of a single request, because every field is filled from that
    /// request's query and body. The instance is used through Handle only once.
    /// </summary>
    public class SignRequestHandler
    {
        /// <summary>
        /// Holds the query-string parameters. Handle reads only one key from them, as a gate for
        /// the branch that serves the image and data.
        /// </summary>
        private NameValueCollection URLParams;
        /// <summary>
        /// Holds the URL-decoded form body. It is the only source for the fields filled in
        /// InitializeBodyVariables.
        /// </summary>
        private NameValueCollection bodyParams;
        private HttpResponder responder;
        private HttpListenerRequest requestDuClient;
        /// <summary>
        /// Is true only when the body flag equals the expected value after lowercasing. It selects
        /// the SHA-1 subtype branch in Login and Sign and is passed to the signer.
        /// </summary>
        private bool SignerPourAdobe;
        /// <summary>
        /// Is parsed like SignerPourAdobe. When it is true, Sign prefers the canSignWithSha3
        /// branch, ahead of the Adobe branch.
        /// </summary>
        private bool SignInSandBox;
        /// <summary>
        /// Selects the branch in Sign, from 1 to 4. It stays 0 when the value is missing or not an
        /// integer, and then Sign returns null.
        /// </summary>
        private int signatureType;
        /// <summary>
        /// Is decoded from hex. Sign type 2 needs exactly 32 bytes here, for example 64 hex
        /// characters.
        /// </summary>
        private byte[] messageDigest;
        /// <summary>
        /// Holds the type 1 payload. It is separate from donneeAsigner, which Sign type 3 uses.
        /// </summary>
        private byte[] donneesAsigner;
        /// <summary>
        /// Holds decoded text that Sign type 4, VerifyHashes, VerifySignatures and SignAllHashes
        /// all parse as a JSON array of objects.
        /// </summary>
        private string Base64Data;
        /// <summary>
        /// Is decoded only when its encoded form is shorter than 500 characters, so it stays null
        /// otherwise.
        /// </summary>
        private string signatureAlgorithm;
        /// <summary>
        /// Is used by Login and Sign to find the certificate in the store.
        /// </summary>
        private string certificateThumbprint;
        private string method;
        private string appId;
        private string version;
        private string mode;
        /// <summary>
        /// Holds the body value decoded from base64 to text. It is handed to the login and signer
        /// calls.
        /// </summary>
        private string certificatePin;
        /// <summary>
        /// Holds the Sign type 3 payload, which is hashed together with donneesAsAttributs before
        /// signing.
        /// </summary>
        private byte[] donneeAsigner;
        private string stamp_document_page;
        private bool _stamp_signature;
        internal static PassThroughValidator SharedSettings;
        private string stamp_signature_logo;
        private byte[] stamp_document_inch_page;
        /// <summary>
        /// The interval is 30000 ms, or 30 seconds. Login and Sign start the timer and stop it in
        /// their finally blocks. If it elapses first, TimeOutTimerHandler responds with an error
        /// and kills the process.
        /// </summary>
        private System.Timers.Timer TimeOutTimer = new System.Timers.Timer(30000);
        /// <summary>
        /// Starts as an empty array, so it remains empty when the attributes field cannot be
        /// decoded. Sign type 3 hashes it with the payload.
        /// </summary>
        private byte[] donneesAsAttributs = new byte[0];
        private List<string> allowedappIds = new List<string>();
        private List<string> allowedDomains = new List<string>();
        /// <summary>
        /// Is appended to by VerifyHashes in its non-JSON mode, one extracted text block per
        /// document.
        /// </summary>
        private string TransactionDetails = "";
        private Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Reads the body here, in the constructor, so every later method works on parsed values
        /// instead of the request stream.
        /// </summary>
        public SignRequestHandler(HttpListenerRequest requestDuClient, HttpResponder responder)
        {
            this.responder = responder;
            this.requestDuClient = requestDuClient;
            // Url.Query includes the leading '?'. Trimming it keeps the first key from being
            // stored as "?key".
            URLParams = ParseParameters(requestDuClient.Url.Query.TrimStart('?'));
            bodyParams = ParseParameters(GetRequestBody());
            // Can throw ListenerException 1046, so a failure in body setup escapes from the
            // constructor itself.
            InitializeBodyVariables();
        }

        /// <summary>
        /// Each field is parsed in its own try, so one malformed value does not stop the others. A
        /// failed field keeps its default of null, false, 0 or an empty array.
        /// </summary>
        private void InitializeBodyVariables()
        {
            try
            {
                // For any other HTTP method, every body-derived field keeps its default.
                if (requestDuClient.HttpMethod != StringTable.ReadString(841))
                {
                    return;
                }
                // TryParse writes 0 on failure or on a missing key, which makes Sign return null.
                int.TryParse(bodyParams[StringTable.ReadString(850)], out signatureType);
                try
                {
                    // A missing key makes ToLower throw. The empty catch swallows this and the
                    // flag stays false.
                    SignInSandBox = bodyParams[StringTable.ReadString(859)].ToLower().Equals(StringTable.ReadString(878));
                }
                catch (Exception)
                {
                }
                try
                {
                    SignerPourAdobe = bodyParams[StringTable.ReadString(887)].ToLower().Equals(StringTable.ReadString(878));
                }
                catch (Exception)
                {
                }
                try
                {
                    // If decoding fails, the catch leaves the PIN null.
                    certificatePin = Base64Helper.DecodeBase64ToText(bodyParams[StringTable.ReadString(900)]);
                }
                catch { }
                try
                {
                    // Odd-length or non-hex input makes HexToBytes throw. The digest then stays
                    // null and Sign type 2 rejects it with 1003.
                    messageDigest = HexToBytes(bodyParams[StringTable.ReadString(913)]);
                }
                catch (Exception)
                {
                }
                try
                {
                    donneesAsigner = Base64Helper.DecodeBase64(bodyParams[StringTable.ReadString(922)]);
                }
                catch (Exception)
                {
                }
                try
                {
                    Base64Data = Base64Helper.DecodeBase64ToText(bodyParams[StringTable.ReadString(931)]);
                }
                catch (Exception)
                {
                }
                try
                {
                    // A missing key throws on Length and is caught. A long value is skipped
                    // without decoding.
                    if (bodyParams[StringTable.ReadString(948)].Length < 500)
                    {
                        signatureAlgorithm = Base64Helper.DecodeBase64ToText(bodyParams[StringTable.ReadString(948)]);
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    version = bodyParams[StringTable.ReadString(521)];
                }
                catch (Exception)
                {
                }
                try
                {
                    donneesAsAttributs = Base64Helper.DecodeBase64(bodyParams[StringTable.ReadString(965)]);
                }
                catch (Exception)
                {
                }
                try
                {
                    donneeAsigner = Base64Helper.DecodeBase64(bodyParams[StringTable.ReadString(980)]);
                }
                catch (Exception)
                {
                }
                // The NameValueCollection indexer returns null for absent keys, so these four
                // assignments do not need their own try blocks.
                certificateThumbprint = bodyParams[StringTable.ReadString(1003)];
                method = bodyParams[StringTable.ReadString(1024)];
                mode = bodyParams[StringTable.ReadString(1031)];
                appId = bodyParams[StringTable.ReadString(1044)];
            }
            catch (Exception ex)
            {
                // Anything that escapes the per-field handlers is wrapped as 1046.
                throw new ListenerException(1046, ex);
            }
        }

        /// <summary>
        /// Dispatches on the HTTP method and the `method` body field. Exceptions from the helpers
        /// propagate to the caller.
        /// </summary>
        internal void Handle()
        {
            try
            {
                // Requests with this HTTP method end here. A response is written only when the
                // query key is present and the path matches. Otherwise the method returns without
                // writing anything.
                if (requestDuClient.HttpMethod == StringTable.ReadString(1063))
                {
                    if (URLParams[StringTable.ReadString(1070)] != null)
                    {
                        string localPath = requestDuClient.Url.LocalPath.ToLower();
                        // Two different paths both serve the same logo image.
                        if (localPath == StringTable.ReadString(1073) || localPath == StringTable.ReadString(1094))
                        {
                            responder.RespondWithImage(ErrorResources.newLogo);
                        }
                        else if (localPath == StringTable.ReadString(1113))
                        {
                            // The license is checked against the referrer's host. On a failed
                            // check, license information is sent to the client, and the data
                            // response below is written either way.
                            if (!Velvetra.Dordelin.WebSign.Program.LicenseChecker.allowLicense(requestDuClient.UrlReferrer.DnsSafeHost))
                            {
                                Velvetra.Dordelin.WebSign.Program.LicenseChecker.sendLicenseToClient(requestDuClient);
                            }
                            responder.WriteResponse(ErrorResources.velvetra_sign_data, true);
                        }
                    }
                    return;
                }
                string challenge = "";
                string header = new UriBuilder(requestDuClient.Headers[StringTable.ReadString(164)]).Host;
                // Each branch compares the method string exactly, so case matters. An unmatched
                // value falls through to the encoded error at the end.
                if (method == StringTable.ReadString(1152))
                {
                    if (!Velvetra.Dordelin.WebSign.Program.LicenseChecker.allowLicense(header))
                    {
                        Velvetra.Dordelin.WebSign.Program.LicenseChecker.sendLicenseToClient(requestDuClient);
                    }
                    responder.RespondWithText(GetStatus());
                }
                else if (method == StringTable.ReadString(1167))
                {
                    // The response is written before the process kills itself, so the client
                    // receives the reply first.
                    responder.RespondWithText(Base64Helper.EncodeUrlSafeBase64(StringTable.ReadString(1257)));
                    Process.GetCurrentProcess().Kill();
                }
                else if (method == StringTable.ReadString(1176))
                {
                    logger.Info(StringTable.ReadString(1260));
                    if (!Velvetra.Dordelin.WebSign.Program.LicenseChecker.allowLicense(header))
                    {
                        Velvetra.Dordelin.WebSign.Program.LicenseChecker.sendLicenseToClient(requestDuClient);
                    }
                    responder.RespondWithText(GetCertificateList());
                    logger.Info(StringTable.ReadString(1317));
                }
                else if (method == StringTable.ReadString(1187))
                {
                    // The challenge becomes the token that GetOperationsDetails uses to fetch the
                    // licensed operations.
                    challenge = Velvetra.Dordelin.WebSign.Program.LicenseChecker.getLicenseChallenge(requestDuClient);
                    responder.RespondWithBytes(Sign(challenge));
                }
                else if (method == StringTable.ReadString(1196))
                {
                    challenge = Velvetra.Dordelin.WebSign.Program.LicenseChecker.getLicenseChallenge(requestDuClient);
                    responder.RespondWithBytes(Login(challenge));
                }
                else if (method == StringTable.ReadString(521))
                {
                    // This branch reuses the same string-table entry that InitializeBodyVariables
                    // uses as the version key.
                    responder.RespondWithText(ReadRegistryValue());
                }
                else if (method == StringTable.ReadString(1207))
                {
                    if (!Velvetra.Dordelin.WebSign.Program.LicenseChecker.allowLicense(header))
                    {
                        Velvetra.Dordelin.WebSign.Program.LicenseChecker.sendLicenseToClient(requestDuClient);
                    }
                    // A false result throws 1042, so RespondWithBoolean is only ever reached with
                    // true.
                    bool hashesMatch = VerifySignatures();
                    if (!hashesMatch)
                    {
                        throw new ListenerException(1042, null);
                    }
                    responder.RespondWithBoolean(hashesMatch);
                }
                else if (method == StringTable.ReadString(1240))
                {
                    if (!Velvetra.Dordelin.WebSign.Program.LicenseChecker.allowLicense(header))
                    {
                        Velvetra.Dordelin.WebSign.Program.LicenseChecker.sendLicenseToClient(requestDuClient);
                    }
                    // The returned JSON holds extracted document text, not signatures.
                    responder.RespondWithText(SignAllHashes());
                }
                else
                {
                    responder.RespondWithEncoded(StringTable.ReadString(1408));
                }
            }
            catch (VelvetraLibException)
            {
                throw;
            }
            catch (Exception th)
            {
                throw th;
            }
        }

        private string GetStatus()
        {
            return StringTable.ReadString(1433);
        }

        /// <summary>
        /// Splits on '&amp;', then on the first '=' in each pair. Only the value is URL-decoded as
        /// UTF-8, and '+' becomes a space. For example, "a=1&amp;b=x%20y&amp;=z&amp;c&amp;a=2"
        /// gives a="2" and b="x y": the "=z" and "c" pairs are dropped, and a later duplicate key
        /// overwrites an earlier one.
        /// </summary>
        private static NameValueCollection ParseParameters(string rawParams)
        {
            NameValueCollection parameters = new NameValueCollection();
            if (!string.IsNullOrEmpty(rawParams))
            {
                string[] kvPairs = rawParams.Split('&');
                for (var i = 0; i < kvPairs.Length; i++)
                {
                    var index = kvPairs[i].IndexOf('=');
                    if (index > 0 && index < kvPairs[i].Length)
                    {
                        parameters[kvPairs[i].Substring(0, index)] = HttpUtility.UrlDecode(kvPairs[i].Substring(index + 1), Encoding.UTF8);
                    }
                }
            }
            return parameters;
        }

        /// <summary>
        /// Reads the whole body using the request's declared content encoding. Returns an empty
        /// string when there is no body.
        /// </summary>
        private string GetRequestBody()
        {
            string body = string.Empty;
            if (requestDuClient.HasEntityBody)
            {
                System.IO.Stream bodyStream = requestDuClient.InputStream;
                System.Text.Encoding encoding = requestDuClient.ContentEncoding;
                System.IO.StreamReader reader = new System.IO.StreamReader(bodyStream, encoding);
                body = reader.ReadToEnd();
                bodyStream.Close();
                reader.Close();
            }
            return body;
        }

        /// <summary>
        /// Produces login bytes only when the license details for this operation allow the mode and
        /// the hash subtype that matches the Adobe flag.
        /// </summary>
        private byte[] Login(string licenseToken)
        {
            // An empty thumbprint, or one containing a specific string-table substring, is
            // rejected with 1022 before the store lookup.
            if (string.IsNullOrEmpty(certificateThumbprint) || certificateThumbprint.Contains(StringTable.ReadString(1436)))
            {
                throw new ListenerException(1022, null);
            }

            X509Certificate2 loginCertificate = CertificateStore.FindCertificateByThumbprint(certificateThumbprint);

            if (loginCertificate == null)
            {
                throw new ListenerException(1032, null);
            }
            // The timer starts after the certificate lookup, so the 30 seconds cover the license
            // query and the login call.
            TimeOutTimer.Elapsed += new ElapsedEventHandler(TimeOutTimerHandler);
            TimeOutTimer.Start();
            try
            {
                bool canSignWithSha1 = false;
                bool canSignWithSha2 = false;
                bool signModeEncription = false;
                // Passes fixed string-table values for both the app id and the operation type, not
                // the request's appId field.
                OperationDetails sIgnOperationDetails = GetOperationsDetails(licenseToken, StringTable.ReadString(1455), StringTable.ReadString(1464));

                if (sIgnOperationDetails == null) { throw new ListenerException(1044, null); }

                if (!sIgnOperationDetails.subtypes.Equals(null) && !sIgnOperationDetails.modes.Equals(null))
                {
                    canSignWithSha1 = sIgnOperationDetails.subtypes.Exists(x => x.name.Equals(StringTable.ReadString(3729)));
                    canSignWithSha2 = sIgnOperationDetails.subtypes.Exists(x => x.name.Equals(StringTable.ReadString(3732)));
                    signModeEncription = sIgnOperationDetails.modes.Exists(x => x.name.Equals(StringTable.ReadString(3739)));
                }
                else { throw new ListenerException(1044, null); }
                // Requires the mode entry, plus either the SHA-2 subtype with the Adobe flag off
                // or the SHA-1 subtype with it on. For example, Adobe on with only the SHA-2
                // subtype listed ends in 1044.
                if (signModeEncription && (canSignWithSha2 && !SignerPourAdobe || canSignWithSha1 && SignerPourAdobe))
                {
                    return Velvetra.Dordelin.Signature.Login.login(loginCertificate, DateTime.UtcNow, SignerPourAdobe, certificatePin);
                }
                else
                {
                    throw new ListenerException(1044, null);
                };
            }
            catch (VelvetraLibException)
            {
                throw;
            }
            catch (Exception th)
            {
                throw th;
            }
            finally
            {
                // Stops the timer on every exit from the try, whether by return or by throw.
                TimeOutTimer.Stop();
            }
        }

        /// <summary>
        /// Runs on a timer thread if Stop was not reached within 30 seconds. It writes the error
        /// code, a separator and the localized message, then kills the whole process.
        /// </summary>
        private void TimeOutTimerHandler(object source, ElapsedEventArgs e)
        {
            TimeOutTimer.AutoReset = false;
            ListenerException timeoutException = new ListenerException(1035, null);
            responder.RespondWithEncoded((timeoutException.GetErrorCode().ToString() + StringTable.ReadString(1) + timeoutException.GetUserMessage(Velvetra.Dordelin.WebSign.Program.language)).Trim());
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Checks the thumbprint, then signs according to signatureType. Types 1 to 3 each return a
        /// single signature. Type 4 returns UTF-8 JSON with one signature per hash. Every path
        /// reads license details and checks the needed subtypes and modes before signing.
        /// </summary>
        private byte[] Sign(string licenseToken)
        {
            byte[] signatureData = null;
            if (string.IsNullOrEmpty(certificateThumbprint) || certificateThumbprint.Contains(StringTable.ReadString(1436)))
            {
                throw new ListenerException(1022, null);
            }
            X509Certificate2 signatureCertificate = CertificateStore.FindCertificateByThumbprint(certificateThumbprint);
            if (signatureCertificate == null)
            {
                throw new ListenerException(1032, null);
            }

            // The handler is attached on each call to this instance. The timer limits everything
            // that follows to 30 seconds.
            TimeOutTimer.Elapsed += new ElapsedEventHandler(TimeOutTimerHandler);
            TimeOutTimer.Start();
            try
            {
                // Type 1 signs raw data. The license operation type is the same one Sign type 4
                // uses.
                if (signatureType == 1)
                {
                    bool canSignWithSha1 = false;
                    bool canSignWithSha3 = false;
                    bool signModeEncription = false;
                    bool canSignWithSha2 = false;
                    if (donneesAsigner == null)
                    {
                        throw new ListenerException(1002, new NullReferenceException(StringTable.ReadString(1475)));
                    }

                    OperationDetails sIgnOperationDetails = GetOperationsDetails(licenseToken, StringTable.ReadString(1455), StringTable.ReadString(1524));
                    if (sIgnOperationDetails != null)
                    {
                        if (!sIgnOperationDetails.subtypes.Equals(null))
                        {
                            if (!sIgnOperationDetails.modes.Equals(null))
                            {
                                canSignWithSha1 = sIgnOperationDetails.subtypes.Exists(x => x.name.Equals(StringTable.ReadString(3729)));
                                canSignWithSha2 = sIgnOperationDetails.subtypes.Exists(x => x.name.Equals(StringTable.ReadString(3732)));
                                canSignWithSha3 = sIgnOperationDetails.subtypes.Exists(x => x.name.Equals(StringTable.ReadString(3756)) || x.name.Equals(StringTable.ReadString(3761)) || x.name.Equals(StringTable.ReadString(3768)));
                                signModeEncription = sIgnOperationDetails.modes.Exists(x => x.name.Equals(StringTable.ReadString(3739)));
                            }
                            else { throw new ListenerException(1044, null); }
                        }
                        else { throw new ListenerException(1044, null); }

                        //Sign the data
                        if (signModeEncription && canSignWithSha2 && !SignInSandBox && !SignerPourAdobe)
                        {
                            signatureData = new Velvetra.Dordelin.Signature.Signer().SignData(donneesAsigner, signatureCertificate, DateTime.UtcNow, null, false, false, certificatePin);
                            return signatureData;
                        }
                        if (signModeEncription && canSignWithSha3 && SignInSandBox)
                        {
                            // In this branch SignInSandBox is true, so the argument
                            // `SignerPourAdobe || SignInSandBox` is always true here.
                            signatureData = new Velvetra.Dordelin.Signature.Signer().SignData(donneesAsigner, signatureCertificate, DateTime.UtcNow, null, SignInSandBox, SignerPourAdobe || SignInSandBox, certificatePin);
                            return signatureData;
                        }
                        if (signModeEncription && canSignWithSha1 && SignerPourAdobe)
                        {
                            signatureData = new Velvetra.Dordelin.Signature.Signer().SignData(donneesAsigner, signatureCertificate, DateTime.UtcNow, null, false, SignerPourAdobe, certificatePin);
                            return signatureData;
                        }
                        throw new ListenerException(1044, null);
                    }
                    throw new ListenerException(1044, null);
                }
                // Type 2 signs a precomputed digest. The license operation type and the mode name
                // both differ from type 1.
                if (signatureType == 2)
                {
                    bool canSignWithSha1 = false;
                    bool canSignWithSha3 = false;
                    bool signModeEncription = false;
                    bool canSignWithSha2 = false;

                    // A digest that failed to parse is null and is rejected here, along with any
                    // digest whose length is not 32 bytes.
                    if (messageDigest == null || messageDigest.Length != 32)
                    {
                        throw new ListenerException(1003, null);
                    }
                    if (signatureAlgorithm == null || signatureAlgorithm == "")
                    {
                        throw new ListenerException(1004, null);
                    }
                    // The algorithm name is lowercased before the suffix check, so an algorithm
                    // ending in this string-table suffix is refused with 1008 in any case.
                    if (signatureAlgorithm.ToLower().EndsWith(StringTable.ReadString(1535)))
                    {
                        throw new ListenerException(1008, null);
                    }

                    OperationDetails sIgnOperationDetails = GetOperationsDetails(licenseToken, StringTable.ReadString(1455), StringTable.ReadString(1546));
                    if (sIgnOperationDetails != null)
                    {
                        if (!sIgnOperationDetails.subtypes.Equals(null))
                        {
                            if (!sIgnOperationDetails.modes.Equals(null))
                            {
                                canSignWithSha1 = sIgnOperationDetails.subtypes.Exists(x => x.name.Equals(StringTable.ReadString(3729)));
                                canSignWithSha2 = sIgnOperationDetails.subtypes.Exists(x => x.name.Equals(StringTable.ReadString(3732)));
                                canSignWithSha3 = sIgnOperationDetails.subtypes.Exists(x => x.name.Equals(StringTable.ReadString(3756)) || x.name.Equals(StringTable.ReadString(3761)) || x.name.Equals(StringTable.ReadString(3768)));
                                signModeEncription = sIgnOperationDetails.modes.Exists(x => x.name.Equals(StringTable.ReadString(3775)));
                            }
                            else { throw new ListenerException(1044, null); }
                        }
                        else { throw new ListenerException(1044, null); }

                        if (signModeEncription && canSignWithSha2 && !SignInSandBox && !SignerPourAdobe)
                        {
                            signatureData = new Velvetra.Dordelin.Signature.Signer().SignHash(messageDigest, signatureCertificate, DateTime.UtcNow,
                            signatureAlgorithm, false, false, certificatePin, false);
                            return signatureData;
                        }
                        if (signModeEncription && canSignWithSha3 && SignInSandBox)
                        {
                            signatureData = new Velvetra.Dordelin.Signature.Signer().SignHash(messageDigest, signatureCertificate, DateTime.UtcNow, signatureAlgorithm, SignInSandBox, SignerPourAdobe || SignInSandBox, certificatePin, false);
                            return signatureData;
                        }
                        if (signModeEncription && canSignWithSha1 && SignerPourAdobe)
                        {
                            signatureData = new Velvetra.Dordelin.Signature.Signer().SignHash(messageDigest, signatureCertificate, DateTime.UtcNow, signatureAlgorithm, false, SignerPourAdobe, certificatePin, false);
                            return signatureData;
                        }
                        throw new ListenerException(1044, null);
                    }
                    throw new ListenerException(1044, null);
                }
                // Type 3 signs a hash of the attributes and the payload. It needs the type 2
                // operation, the type 1 mode name, and an allowed-option entry.
                if (signatureType == 3)
                {
                    bool canSignWithSHA1 = false;
                    bool canSignWithSHA3 = false;
                    bool canSignWithSHA2 = false;
                    bool signModeEncription = false;
                    bool allowCommitmentType = false;

                    if (donneeAsigner == null)
                    {
                        throw new ListenerException(1006, new NullReferenceException(StringTable.ReadString(1555)));
                    }

                    OperationDetails sIgnOperationDetails = GetOperationsDetails(licenseToken, StringTable.ReadString(1455), StringTable.ReadString(1546));
                    if (sIgnOperationDetails != null)
                    {
                        if (!sIgnOperationDetails.subtypes.Equals(null))
                        {
                            if (!sIgnOperationDetails.modes.Equals(null))
                            {
                                canSignWithSHA1 = sIgnOperationDetails.subtypes.Exists(x => x.name.Equals(StringTable.ReadString(3729)));
                                canSignWithSHA2 = sIgnOperationDetails.subtypes.Exists(x => x.name.Equals(StringTable.ReadString(3732)));
                                canSignWithSHA3 = sIgnOperationDetails.subtypes.Exists(x => x.name.Equals(StringTable.ReadString(3756)) || x.name.Equals(StringTable.ReadString(3761)) || x.name.Equals(StringTable.ReadString(3768)));
                                signModeEncription = sIgnOperationDetails.modes.Exists(x => x.name.Equals(StringTable.ReadString(3739)));
                                allowCommitmentType = sIgnOperationDetails.allowedOptions.Exists(x => x.name.Equals(StringTable.ReadString(3792)));
                            }
                            else { throw new ListenerException(1044, null); }
                        }
                        else { throw new ListenerException(1044, null); }

                        //Sign the data
                        if (signModeEncription && allowCommitmentType)
                        {
                            if (canSignWithSHA2 && !SignInSandBox && !SignerPourAdobe)
                            {
                                // Combines donneesAsAttributs, which is empty unless supplied,
                                // with the payload. The result is passed to SignData in place of
                                // raw data.
                                byte[] headerAndAttrsHash = Velvetra.Dordelin.Commons.Methods.ComputeTheDualHash(donneesAsAttributs, donneeAsigner);
                                signatureData = new Velvetra.Dordelin.Signature.Signer().SignData(headerAndAttrsHash, signatureCertificate, DateTime.UtcNow,
                                   null, false, false, certificatePin);
                                return signatureData;
                            }
                            if (canSignWithSHA3 && SignInSandBox)
                            {
                                byte[] headerAndAttrsHash = Velvetra.Dordelin.Commons.Methods.ComputeTheDualHash(donneesAsAttributs, donneeAsigner);
                                signatureData = new Velvetra.Dordelin.Signature.Signer().SignData(headerAndAttrsHash, signatureCertificate, DateTime.UtcNow,
                                    null, SignInSandBox, SignerPourAdobe || SignInSandBox, certificatePin);
                                return signatureData;
                            }
                            if (canSignWithSHA1 && SignerPourAdobe)
                            {
                                byte[] headerAndAttrsHash = Velvetra.Dordelin.Commons.Methods.ComputeTheDualHash(donneesAsAttributs, donneeAsigner);
                                signatureData = new Velvetra.Dordelin.Signature.Signer().SignData(headerAndAttrsHash, signatureCertificate, DateTime.UtcNow, null, false, SignerPourAdobe, certificatePin);
                                return signatureData;
                            }
                        }
                        throw new ListenerException(1044, null);
                    }
                    throw new ListenerException(1044, null);
                }

                // Type 4 signs every hash in the JSON array held in Base64Data. It needs an
                // allowed option distinct from type 3's and the mode name used by type 2.
                if (signatureType == 4)
                {
                    bool canSignWithSHA2 = false;
                    bool canSignWithSHA1 = false;
                    bool canSignWithSHA3 = false;
                    bool signModeEncription = false;
                    bool allowCommitmentType = false;

                    OperationDetails sIgnOperationDetails = GetOperationsDetails(licenseToken, StringTable.ReadString(1455), StringTable.ReadString(1524));
                    if (sIgnOperationDetails != null)
                    {
                        if (!sIgnOperationDetails.subtypes.Equals(null) && !sIgnOperationDetails.modes.Equals(null))
                        {
                            allowCommitmentType = sIgnOperationDetails.allowedOptions.Exists(x => x.name.Equals(StringTable.ReadString(3809)));
                            canSignWithSHA1 = sIgnOperationDetails.subtypes.Exists(x => x.name.Equals(StringTable.ReadString(3729)));
                            canSignWithSHA2 = sIgnOperationDetails.subtypes.Exists(x => x.name.Equals(StringTable.ReadString(3732)));
                            canSignWithSHA3 = sIgnOperationDetails.subtypes.Exists(x => x.name.Equals(StringTable.ReadString(3756)) || x.name.Equals(StringTable.ReadString(3761)) || x.name.Equals(StringTable.ReadString(3768)));
                            signModeEncription = sIgnOperationDetails.modes.Exists(x => x.name.Equals(StringTable.ReadString(3775)));
                        }
                        else
                        {
                            logger.Error(StringTable.ReadString(1608) + sIgnOperationDetails.subtypes);
                            logger.Error(StringTable.ReadString(1681) + sIgnOperationDetails.modes);
                            throw new ListenerException(1044, null);
                        }

                        //Sign the data
                        if (signModeEncription && allowCommitmentType)
                        {
                            // Uses the same three flag cases as the other types, combined into one
                            // condition. The later SignHash call receives both flags.
                            if (canSignWithSHA2 && !SignInSandBox && !SignerPourAdobe || canSignWithSHA1 && SignerPourAdobe || canSignWithSHA3 && SignInSandBox)
                            {
                                JArray json_list = JArray.Parse(Base64Data);
                                string _resultJSON = null;
                                bool first_check = true;
                                List<SignatureInfo> res = new List<SignatureInfo>();
                                int index = 0;
                                // Only properties whose name equals the body key for the message
                                // digest are signed. Other properties are ignored.
                                foreach (JObject root in json_list.Children<JObject>())
                                {
                                    index = index + 1;
                                    foreach (JProperty jProperty in root.Properties())
                                    {
                                        SignatureInfo map = new SignatureInfo();
                                        string sProperty = jProperty.Name;
                                        if (sProperty == StringTable.ReadString(913))
                                        {
                                            byte[] _data = Base64Helper.DecodeBase64(jProperty.Value.ToString());
                                            // first_check stays true for every object except the
                                            // last. For example, with three objects the values are
                                            // true, true, false.
                                            if (json_list.Children<JObject>().Count() == index)
                                            {
                                                first_check = false;
                                            }
                                            signatureData = new Velvetra.Dordelin.Signature.Signer().SignHash(_data, signatureCertificate,
                                                DateTime.UtcNow, null, SignInSandBox,
                                                SignerPourAdobe || SignInSandBox, certificatePin, first_check);
                                            // Stores the hash as the original base64 text, beside
                                            // the base64 signature, so the caller can match
                                            // signatures to input.
                                            map.Hash = jProperty.Value.ToString();
                                            map.Signature = Convert.ToBase64String(signatureData);
                                            res.Add(map);
                                        }
                                    }
                                }
                                _resultJSON = JsonConvert.SerializeObject(res);
                                return Encoding.UTF8.GetBytes(_resultJSON);
                            }
                        }
                        // Logs each flag before throwing, to show which license condition was
                        // missing.
                        logger.Error(StringTable.ReadString(1752) + signModeEncription.ToString());
                        logger.Error(StringTable.ReadString(1805) + allowCommitmentType.ToString());
                        logger.Error(StringTable.ReadString(1872) + canSignWithSHA1.ToString());
                        logger.Error(StringTable.ReadString(1923) + canSignWithSHA2.ToString());
                        logger.Error(StringTable.ReadString(1974) + canSignWithSHA3.ToString());
                        throw new ListenerException(1044, null);
                    }
                    else
                    {
                        logger.Error(StringTable.ReadString(2025) + sIgnOperationDetails);
                        throw new ListenerException(1044, null);
                    }
                }
            }
            catch (VelvetraLibException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ListenerException(1047, ex);
            }
            finally
            {
                // Stops the timer on every exit path of every type.
                TimeOutTimer.Stop();
            }
            // Reached only when signatureType is none of 1 to 4, which returns null.
            return signatureData;
        }

        /// <summary>
        /// The appId parameter hides the appId field. The lookup key comes from the caller, which
        /// passes a string-table value. Returns the first details entry whose type name matches
        /// operation_type, or null when the app id or the operation is absent.
        /// </summary>
        private OperationDetails GetOperationsDetails(string token, string appId, string operation_type)
        {
            Dictionary<string, List<OperationDetails>> operationsDetailsPerUser = Velvetra.Dordelin.WebSign.Program.LicenseChecker.getOperationsDetails(token);
            if (operationsDetailsPerUser.ContainsKey(appId))
            {
                List<OperationDetails> operationsDetailsList = new List<OperationDetails>();
                if (operationsDetailsPerUser.TryGetValue(appId, out operationsDetailsList))
                {
                    return operationsDetailsList.Find(x => x.type.name.Equals(operation_type));
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Turns each certificate table row into a dictionary keyed by column name. For example,
        /// columns A and B with two rows serialize to [{"A":...,"B":...},{"A":...,"B":...}].
        /// Failures become 1047.
        /// </summary>
        private string GetCertificateList()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();

            try
            {
                DataTable data = CertificateStore.BuildCertificateTable(false);
                Dictionary<string, object> row;
                foreach (DataRow dr in data.Rows)
                {
                    row = new Dictionary<string, object>();
                    foreach (DataColumn col in data.Columns)
                    {
                        row.Add(col.ColumnName, dr[col]);
                    }
                    rows.Add(row);
                }
                return serializer.Serialize(rows);
            }
            catch (Exception ex)
            {
                throw new ListenerException(1047, ex);
            }
        }

        /// <summary>
        /// Converts each pair of hex characters into one byte, so "0aFF" gives {0x0A, 0xFF}. An odd
        /// length such as "abc" gives a one-byte array, then Substring(2, 2) throws. A null input
        /// throws as well.
        /// </summary>
        public static byte[] HexToBytes(string hex)
        {
            byte[] arr = new byte[hex.Length >> 1];

            for (int i = 0; i < hex.Length; i += 2)
            {
                arr[i >> 1] = Convert.ToByte(hex.Substring(i, 2), 16);
            }

            return arr;
        }

        /// <summary>
        /// For each object, the data bytes are compared with the expected SHA-256 hash. Returns
        /// false at the first mismatch and true when all match. The comparison runs after all of an
        /// object's properties are read, so property order does not matter.
        /// </summary>
        public bool VerifyHashes(string validate)
        {
            String oneFileData = null;
            try
            {
                JArray array = JArray.Parse(Base64Data);

                foreach (JObject root in array.Children<JObject>())
                {
                    byte[] expectedHash = null;
                    byte[] data = null;
                    foreach (JProperty jProperty in root.Properties())
                    {
                        if (jProperty.Name == StringTable.ReadString(913))
                        {
                            expectedHash = Base64Helper.DecodeBase64(jProperty.Value.ToString());
                        }
                        else if (jProperty.Name == StringTable.ReadString(922))
                        {
                            // In this mode, the data must decode to JSON before it is hashed.
                            if (validate == StringTable.ReadString(2080))
                            {
                                if (!IsBase64String(jProperty.Value.ToString()))
                                {
                                    throw new ListenerException(1045, null);
                                }
                                data = Base64Helper.DecodeBase64(jProperty.Value.ToString());
                            }
                            else if (validate == StringTable.ReadString(2113))
                            {
                                if (jProperty.Name == StringTable.ReadString(922))
                                {
                                    if (IsBase64String(jProperty.Value.ToString()))
                                    {
                                        throw new ListenerException(1045, null);
                                    }

                                    data = Base64Helper.DecodeBase64(jProperty.Value.ToString());
                                    oneFileData = System.Text.Encoding.UTF8.GetString(data);
                                    List<string> matches = GetNumbersOfFiles(oneFileData);
                                    TransactionDetails += GetNumbersofNames(oneFileData, matches);
                                }
                            }
                        }
                    }
                    // If validate matches neither mode, data stays null and ComputeSha256Hash
                    // throws. The exception is rethrown to the caller.
                    if (!expectedHash.SequenceEqual(ComputeSha256Hash(data)))
                    {
                        return false;
                    }
                }
            }
            catch (VelvetraLibException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return true;
        }

        /// <summary>
        /// Compares SHA-256 digests of JSON data items with their expected hashes. No cryptographic
        /// signature is checked. Non-library failures become 1046.
        /// </summary>
        public bool VerifySignatures()
        {
            try
            {
                JArray array = JArray.Parse(Base64Data);

                foreach (JObject root in array.Children<JObject>())
                {
                    byte[] expectedHash = null;
                    byte[] data = null;
                    foreach (JProperty jProperty in root.Properties())
                    {
                        if (jProperty.Name == StringTable.ReadString(913))
                        {
                            expectedHash = Base64Helper.DecodeBase64(jProperty.Value.ToString());
                        }
                        else if (jProperty.Name == StringTable.ReadString(922))
                        {
                            // A data item that does not decode to JSON is rejected with 1045
                            // before hashing.
                            if (!IsBase64String(jProperty.Value.ToString()))
                            {
                                throw new ListenerException(1045, null);
                            }
                            data = Base64Helper.DecodeBase64(jProperty.Value.ToString());
                        }
                    }
                    // Returns false at the first object whose digest differs, and true only after
                    // every object matches.
                    if (!expectedHash.SequenceEqual(ComputeSha256Hash(data)))
                    {
                        return false;
                    }
                }
            }
            catch (VelvetraLibException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ListenerException(1046, ex);
            }
            return true;
        }

        /// <summary>
        /// Verifies each non-JSON document against its hash and returns a JSON array of the
        /// extracted text, one string per document. No signing happens here.
        /// </summary>
        public string SignAllHashes()
        {
            string documentText = null;

            try
            {
                JArray array = JArray.Parse(Base64Data);
                // The array is sized by the total child count. An entry without a data property
                // leaves its slot null, which serializes as null.
                string[] dataToReturn = new string[array.Count];
                int index = 0;
                foreach (JObject root in array.Children<JObject>())
                {
                    byte[] expectedHash = null;
                    byte[] data = null;
                    foreach (JProperty jProperty in root.Properties())
                    {
                        if (jProperty.Name == StringTable.ReadString(913))
                        {
                            expectedHash = Base64Helper.DecodeBase64(jProperty.Value.ToString());
                        }
                        else if (jProperty.Name == StringTable.ReadString(922))
                        {
                            // The condition is the reverse of VerifySignatures: a data item that
                            // decodes to JSON is refused here.
                            if (IsBase64String(jProperty.Value.ToString()))
                            {
                                throw new ListenerException(1045, null);
                            }
                            data = Base64Helper.DecodeBase64(jProperty.Value.ToString());
                            // The hash is compared inside the data branch, so the hash property
                            // must come before the data property in each object. Otherwise
                            // expectedHash is null and the resulting throw becomes 1046.
                            if (!expectedHash.SequenceEqual(ComputeSha256Hash(data)))
                            {
                                throw new ListenerException(1048, null);
                            }
                            documentText = Encoding.UTF8.GetString(data);
                            List<string> matches = GetNumbersOfFiles(documentText);
                            dataToReturn[index] = GetNumbersofNames(documentText, matches);
                            index++;
                        }
                    }
                }

                return JsonConvert.SerializeObject(dataToReturn);
            }
            catch (VelvetraLibException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ListenerException(1046, ex);
            }
        }

        /// <summary>
        /// Returns true only when the value decodes to UTF-8 text that, once trimmed, begins and
        /// ends with one of two configured delimiter pairs and parses as JSON with no duplicate
        /// property names. Whitespace-only text returns false.
        /// </summary>
        private bool IsBase64String(string s)
        {
            // The decode runs outside the try below, so a decode exception here goes to the
            // caller's handler.
            byte[] originalBase64 = Base64Helper.DecodeBase64(s);
            string dataToSendToJsonAfterDecode = Encoding.UTF8.GetString(originalBase64);
            if (string.IsNullOrWhiteSpace(dataToSendToJsonAfterDecode))
            {
                return (false);
            }
            dataToSendToJsonAfterDecode = dataToSendToJsonAfterDecode.Trim();
            if ((dataToSendToJsonAfterDecode.StartsWith(StringTable.ReadString(2134)) && dataToSendToJsonAfterDecode.EndsWith(StringTable.ReadString(2137))) ||
                (dataToSendToJsonAfterDecode.StartsWith(StringTable.ReadString(2140)) && dataToSendToJsonAfterDecode.EndsWith(StringTable.ReadString(252))))
            {
                try
                {
                    JsonLoadSettings objectsettings = new JsonLoadSettings();
                    // Duplicate property names count as invalid JSON, so such input returns false.
                    objectsettings.DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error;
                    var obj = JToken.Parse(dataToSendToJsonAfterDecode, objectsettings);
                    return true;
                }
                catch (JsonReaderException)
                {
                    return false;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }

        #region ByteHashFunction
        /// <summary>
        /// Returns the 32-byte SHA-256 digest. A null input throws on rawData.Length.
        /// </summary>
        private byte[] ComputeSha256Hash(byte[] rawData)
        {
            using (SHA256 sha256Hash = SHA256.Create())
            {
                byte[] Messagebytes = sha256Hash.ComputeHash(rawData, 0, rawData.Length);
                return Messagebytes;
            }
        }
        #endregion

        /// <summary>
        /// Opens the 32-bit registry view of HKEY_LOCAL_MACHINE, which on 64-bit Windows is the
        /// WOW6432Node branch. The subkey path is a string-table prefix followed by "26". Returns
        /// "" when the key is absent.
        /// </summary>
        private string ReadRegistryValue()
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey key = baseKey.OpenSubKey(StringTable.ReadString(490) + 26.ToString()))
            {
                if (key != null)
                {
                    // If the key exists but the value does not, GetValue returns null and ToString
                    // throws.
                    return key.GetValue(StringTable.ReadString(521)).ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// Collects the second delimiter-separated token of each regex match, with a string-table
        /// substring removed. These tokens later mark names in GetNumbersofNames. Throws 1045 when
        /// nothing matches.
        /// </summary>
        private static List<string> GetNumbersOfFiles(String data)
        {
            List<string> matchs = new List<string>();
            Regex objPattern = new Regex(StringTable.ReadString(2143));
            MatchCollection matches = objPattern.Matches(data);
            foreach (Match match in matches)
            {
                string ch = StringTable.ReadString(2433);
                char[] delimiters = ch.ToCharArray();
                // Each match must yield at least four tokens, or the token indexing below throws.
                string[] splitText = match.Value.Split(delimiters);
                string matchBase64 = splitText[1].Replace(StringTable.ReadString(2438), string.Empty);
                string numberBase64 = splitText[3].Replace(StringTable.ReadString(2438), string.Empty);
                matchs.Add(matchBase64);
            }
            if (matchs.Count == 0)
            {
                throw new ListenerException(1045, null);
            }
            return matchs;
        }

        /// <summary>
        /// Walks the regex matches in order. A match whose cleaned text appears in
        /// MatchedPagesFiles counts as a name. The text gathered since the previous name is first
        /// wrapped in _validDocumentFormat, then the name is inserted into _adobeMatch. Both
        /// additions end with a string-table separator.
        /// </summary>
        private string GetNumbersofNames(string data, List<String> MatchedPagesFiles)
        {
            string _adobeMatch = StringTable.ReadString(2441);
            string _validDocumentFormat = StringTable.ReadString(2468);
            string returnedSetting = "";

            Regex objPattern = new Regex(StringTable.ReadString(2485));
            MatchCollection matches = objPattern.Matches(data);
            string tempstr = "";
            bool skipSetting = false;

            foreach (Match match in matches)
            {
                // Skips the match that the previous name already used to fill its second
                // placeholder.
                if (skipSetting)
                {
                    skipSetting = false;
                    continue;
                };
                string doc = match.Value;
                // Writes every match value to standard output.
                Console.WriteLine(doc);
                string base64Document = doc.Replace(StringTable.ReadString(2438), string.Empty);
                if (MatchedPagesFiles.Contains(base64Document))
                {
                    if (tempstr == "")
                    {
                        tempstr = tempstr ?? "";
                        tempstr = "";
                    }
                    else
                    {
                        // Flushes the text gathered between names into the format template. Text
                        // gathered before the first name is dropped, because tempstr is reset
                        // without being emitted.
                        returnedSetting += _validDocumentFormat.Replace(StringTable.ReadString(2693), tempstr);
                        returnedSetting += StringTable.ReadString(9);
                        tempstr = "";
                    }
                    //Adding the Name to the Base64 String
                    string replaceString = _adobeMatch.Replace(StringTable.ReadString(2706), base64Document);
                    if (match.Success)
                    {
                        // Looks ahead one match. At the last match, NextMatch returns an
                        // unsuccessful match with an empty Value.
                        base64Document = match.NextMatch().Value.Replace(StringTable.ReadString(2438), string.Empty);
                    }
                    // If the next match is also a name, the placeholder is blanked and that match
                    // is handled normally on the next iteration.
                    if (MatchedPagesFiles.Contains(base64Document))
                    {
                        returnedSetting += replaceString.Replace(StringTable.ReadString(2715), "");
                        returnedSetting += StringTable.ReadString(9);
                    }
                    else
                    {
                        returnedSetting += replaceString.Replace(StringTable.ReadString(2715), base64Document);
                        returnedSetting += StringTable.ReadString(9);
                        // The next match was used as this name's value, so the next iteration
                        // skips it. For example, the sequence name, "x", text gives name plus "x",
                        // then "text" is gathered into tempstr.
                        skipSetting = true;
                    }
                }
                else
                {
                    // Non-name matches build up in tempstr with a separator. Anything still
                    // gathered after the last name is not added to the result.
                    tempstr = tempstr + base64Document + StringTable.ReadString(2728);
                }
            }
            return returnedSetting;
        }
    }
}
