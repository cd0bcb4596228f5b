/*
 * Decides whether a server TLS certificate is accepted; returning true lets the connection go on,
 * and each verdict is logged with the request address as its source. It first checks the
 * certificate's CN against two marker strings, then rejects an expired certificate. Last, it
 * accepts an older-style certificate at once, or else it requires an empty chain status list.
 */
using System;
using System.Net.Security;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace CalroVan.Background
{
    static class CheckCertificate
    {
        public static bool ValidateServerCertificate(
              object sender,
              X509Certificate certificate,
              X509Chain chain,
              SslPolicyErrors sslPolicyErrors)
        {
            // This stays "???" in the log text when the sender is not an HttpWebRequest, because
            // the null reference that follows is swallowed.
            string src = "???";
            try
            {
                HttpWebRequest req = sender as HttpWebRequest;
                src = req.Address.ToString();
            }
            catch (Exception) { }

            string[] subjs = certificate.Subject.Split(',');
            bool isVecchiaVersione = false;
            // Only the first CN component decides: it either passes and stops the loop, or it
            // rejects; a subject with no CN component falls through to the expiry and chain
            // checks.
            foreach (string s in subjs)
            {
                if (s.Trim().StartsWith("CN"))
                {
                    isVecchiaVersione = s.Contains("lares");
                    if (s.Contains("lares") || s.Contains("VALSANO-BOARD"))
                        break;
                    else
                    {
                        Logger.Log(Logger.LogMsgType.Warning, $"Certificato Sconosciuto da {src}");
                        return false;
                    }
                }
            }

            string exDate = certificate.GetExpirationDateString();
            // An expiry string that fails to parse skips the expiry check instead of rejecting.
            if (DateTime.TryParse(exDate, out DateTime dtExpired))
            {
                if (dtExpired.CompareTo(DateTime.Now) < 0)
                {
                    Logger.Log(Logger.LogMsgType.Error, $"Certificato Scaduto da {src}");
                    return false;
                }
            }

            if (isVecchiaVersione)
            {
                Logger.Log(Logger.LogMsgType.Trace, $"Certificato (vecchia versione) Valido da {src}");
                return true;
            }
            else
            {
                string errChain = string.Empty;
                try
                {
                    if (chain.ChainStatus.Length == 0)
                    {
                        Logger.Log(Logger.LogMsgType.Trace, $"Certificato Valido da {src}");
                        return true;
                    }

                    foreach (X509ChainStatus el in chain.ChainStatus)
                        errChain += el.Status.ToString() + " = " + el.StatusInformation + " | ";
                    // Drops the trailing " | " separator, so two statuses give "S1 = info1 | S2 =
                    // info2".
                    errChain = errChain.Substring(0, errChain.Length - 3);
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogMsgType.Error, $"Errore Verifica Catena di Certificati da {src}: {ex.Message}");
                    return false;
                }
                Logger.Log(Logger.LogMsgType.Error, $"Catena di Certificati da {src} non Valida " + errChain.Replace(".\r\n", ""));
                return false;
            }
        } //ValidateServerCertificate
    } //class CheckCertificate
} //namespace CalroVan.Background
