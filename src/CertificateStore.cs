/*
 * Reads the current user's personal certificate store and turns each certificate that has a
 * private key into a row of a DataTable, parsing the subject for its CN and UID and the issuer for
 * its CN. Each certificate that gets a row is also added to the shared static list
 * LoadedCertificates, so that list is only current after BuildCertificateTable runs.
 * FindCertificateByThumbprint searches the same store again, and the URL column holds the
 * thumbprint to pass to it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace App.Certificates
{
    internal class CertificateStore
    {
        
        
        /// <summary>
        /// Shared by all callers and cleared at the start of every BuildCertificateTable call;
        /// GetLoadedCertificates hands out this same list instance.
        /// </summary>
        public static List<X509Certificate2> LoadedCertificates = new List<X509Certificate2>();

        public static List<X509Certificate2> GetLoadedCertificates()
        {
            return LoadedCertificates;
        }

        public static DataTable BuildCertificateTable(bool flag)
        {
            DataRow row;
            var dataTable = new DataTable();
            DataColumn urlColumn = dataTable.Columns.Add("URL");
            DataColumn idColumn = dataTable.Columns.Add("ID");
            var commonNameColumn = dataTable.Columns.Add("CommonName");
            var expirationDateColumn = dataTable.Columns.Add("ExpirationDate");
            var issuerCommonNameColumn = dataTable.Columns.Add("IssuerCommonName");
            dataTable.Columns.Add("Type");
            DataColumn onlyAdesRelatedColumn = dataTable.Columns.Add("OnlyADES");
            try
            {
                LoadedCertificates.Clear();
                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                for (int j = 0; j < store.Certificates.Count; j++)
                {
              
                    if (store.Certificates[j].HasPrivateKey)
                    {
                        string commonName = "";
                        string issuer = "";
                        string loginId = "";
                        string onlyadesrelated = GetAdesMatch(store.Certificates[j].Subject);
                        row = dataTable.NewRow();
                        // ID is the index over the whole store, not the row count, so certificates
                        // without a private key leave gaps: if certificate 0 has no key, the first
                        // row has ID "1" but sits at LoadedCertificates[0].
                        row[idColumn] = j.ToString();
                        row[urlColumn] = store.Certificates[j].Thumbprint;
                        LoadedCertificates.Add(store.Certificates[j]);
                        string[] subjectParts = store.Certificates[j].Subject.Split(',');
                        foreach (string subjectPart in subjectParts)
                        {
                            string trimmed = subjectPart.TrimStart();
                            if (trimmed.ToUpper().StartsWith("CN"))
                            {
                                // Drops the three-character prefix "CN=": "CN=Test User" gives
                                // "Test User". A later CN part overwrites an earlier one.
                                commonName = trimmed.Remove(0, 3);
                            }
                            if (trimmed.ToUpper().StartsWith("UID"))
                            {
                                // Drops the four-character prefix "UID=", so "UID=jdoe" gives
                                // "jdoe", which ends up in the Type column.
                                loginId = trimmed.Remove(0, 4);
                            }
                        }
                        var trimmedIssuerPart = "";
                        string[] issuerParts = store.Certificates[j].IssuerName.Name.Split(',');
                        foreach (string issuerPart in issuerParts)
                        {
                            trimmedIssuerPart = issuerPart.TrimStart();
                            if (trimmedIssuerPart.ToUpper().StartsWith("CN"))
                            {
                                // Only the first CN part of the issuer name is kept, unlike the
                                // subject, where the last one wins.
                                if (issuer == "")
                                {
                                    issuer = trimmedIssuerPart.Remove(0, 3);
                                }
                            }
                        }
                        row[expirationDateColumn] = store.Certificates[j].NotAfter.ToString("yyyy/MM/dd HH:mm:ss");
                        row[commonNameColumn] = commonName;
                        row["Type"] = loginId;
                        row[StringTable.ReadString(766)] = issuer;
                        row[onlyAdesRelatedColumn] = onlyadesrelated;
                        dataTable.Rows.Add(row);
                    }
                }
                store.Close();
            }
            catch (Exception)
            {
                // On any exception one placeholder row with ID 0 and empty strings is added; rows
                // and list entries added before the failure stay.
                row = dataTable.NewRow();
                row[idColumn] = 0;
                row[urlColumn] = "";
                row[issuerCommonNameColumn] = "";
                row[commonNameColumn] = "";
                row["Type"] = "";
                row[expirationDateColumn] = "";
                row[onlyAdesRelatedColumn] = "";
                dataTable.Rows.Add(row);
            }
            return dataTable;
        }

        /// <summary>
        /// Returns "ADES" if the subject contains that exact upper-case text, or an empty string
        /// otherwise: with no match, MoveNext is false, reading Current throws, and the catch
        /// returns "".
        /// </summary>
        private static string GetAdesMatch(string subject)
        {
            try
            {
                string pattern = "ADES";
                Regex regex = new Regex(pattern);
                MatchCollection matches = regex.Matches(subject);
                var enumerator = matches.GetEnumerator();
                enumerator.MoveNext();
                return enumerator.Current.ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Opens the store read-only and compares thumbprints with case-sensitive string equality,
        /// returning the first match, or null when none matches.
        /// </summary>
        public static X509Certificate2 FindCertificateByThumbprint(string thumbprint)
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Enumerator storeEnumerator = store.Certificates.GetEnumerator();

            while (storeEnumerator.MoveNext())
            {
                X509Certificate2 x509Certificate2 = storeEnumerator.Current;
                if (x509Certificate2.Thumbprint == thumbprint)
                {
                    return x509Certificate2;
                }
            }
            store.Certificates.Clear();
            return null;
        }
    }

}
