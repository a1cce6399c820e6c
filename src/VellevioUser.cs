/*
 * Holds the user's settings and calls the add-in's REST API. The constructor loads settings from
 * the registry: the machine-wide keys first, then the current user's key, each overriding the
 * values it defines. The Api methods send the access key in an x-access-key header to
 * AddinModule.CurrentInstance.API_URL. They deserialize the JSON body into a Response subtype and
 * copy the HTTP status into it. On failure they log and return an empty reply whose Success is
 * false. ApiCustomerDeliveryOptions also replaces the delivery choice arrays and stores MOTD and
 * LatestAddinInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RestSharp;
using RestSharp.Authenticators;
using Newtonsoft.Json;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System.Net;

namespace DorreBex
{
    public class VellevioUser
    {
        public bool AskForAllMails { get; set; }
        public bool SendAllMailsSecure { get; set; }
        public string AccessKey { get; set; }
        public string ApiURL { get; set; }
        public bool LookupIncludeExchangeUsers { get; set; }
        public int LookupCacheMinutes { get; set; }

        public VersionedText MOTD { get; set; }
        public VersionedText LatestAddinInfo { get; set; }

        /// <summary>
        /// Parallel arrays: the same index gives a queue list and its label. InitDeliveryOptions
        /// keeps index 0 null in both. The defaults hold one real entry until the server list
        /// replaces them.
        /// </summary>
        public string[] deliveryPrio = new string[] { null, "cert,notification" };
        public string[] deliveryLabels = new string[] { null, "Vellevio" };

        /// <summary>
        /// Defaults are set before LoadFromRegistry, so registry values win when present.
        /// LookupIncludeExchangeUsers and LookupCacheMinutes keep false and 0 unless the registry
        /// sets them.
        /// </summary>
        public VellevioUser()
        {
            AskForAllMails = false;
            SendAllMailsSecure = false;
            AccessKey = String.Empty;
            ApiURL = String.Empty;

            LoadFromRegistry();
        }

        /// <summary>
        /// Sends the recipients as one comma-joined x-emails header: {"first","second"} gives
        /// "first,second", and an empty array sends an empty header. Execute runs synchronously, so
        /// the work is done before the returned task completes.
        /// </summary>
        public async Task<ResponseDelivery> ApiDeliveryOptions(string[] recipients)
        {
            // ServicePointManager is process-wide, so this TLS 1.2 setting applies to every later
            // connection in the process, not only this request.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            var client = new RestClient(AddinModule.CurrentInstance.API_URL) { UserAgent = Utilities.UserAgent() };

            var request = new RestRequest("/v1/ak/user/deliveryoptions", Method.GET);

            request.AddHeader("x-access-key", AccessKey);
            string emailsParam = string.Join(",", recipients);
            request.AddHeader("x-emails", emailsParam);

            try
            {
                // ---
                // --- Get delivery options for these recipients
                // --- 
                var response = client.Execute(request);
                // A non-success reply and an exception both end at the empty ResponseDelivery
                // below. Its StatusCode stays at the enum default 0 rather than the server's code.
                if (response.IsSuccessful)
                {
                    ResponseDelivery responseObj = JsonConvert.DeserializeObject<ResponseDelivery>(response.Content);
                    responseObj.StatusCode = response.StatusCode;
                    return responseObj;
                }
                else
                {
                    // Status 488 is handled the same way as 401; both only log here.
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == (System.Net.HttpStatusCode)488)
                    {
                        MLog.Log("Bad AccessKey");
                    }
                }
            }
            catch (Exception e)
            {
                MLog.Log(e.Message);
            }

            return new ResponseDelivery();
        }

        /// <summary>
        /// Sends the same request as ApiDeliveryOptions, but through HttpClient. A trailing "/" on
        /// the base URL is trimmed so the path joins with a single slash.
        /// </summary>
        public async Task<ResponseDelivery> ApiDeliveryOptionsNew(string[] recipients)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // Build the full URL
            string baseUrl = AddinModule.CurrentInstance.API_URL;
            if (baseUrl.EndsWith("/"))
            {
                baseUrl = baseUrl.Substring(0, baseUrl.Length - 1);
            }

            string fullUrl = baseUrl + "/v1/ak/user/deliveryoptions";

            try
            {
                // Create an HttpClient instance with proper configuration
                using (var httpClient = new System.Net.Http.HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Add("User-Agent", Utilities.UserAgent());
                    httpClient.DefaultRequestHeaders.Add("x-access-key", AccessKey);

                    string emailsParam = string.Join(",", recipients);
                    httpClient.DefaultRequestHeaders.Add("x-emails", emailsParam);

                    MLog.Log($"Requesting URL: {fullUrl}");

                    var response = await httpClient.GetAsync(fullUrl);
                    var responseContent = await response.Content.ReadAsStringAsync();

                    MLog.Log($"Response status: {response.StatusCode}");

                    // Unlike the RestSharp version, a failed or unparsable reply still returns the
                    // server's StatusCode with Success false. Only an exception, for example a
                    // network failure, gives the bare default with status 0.
                    if (response.IsSuccessStatusCode)
                    {
                        try
                        {
                            ResponseDelivery responseObj = JsonConvert.DeserializeObject<ResponseDelivery>(responseContent);
                            responseObj.StatusCode = response.StatusCode;
                            return responseObj;
                        }
                        catch (Newtonsoft.Json.JsonException jsonEx)
                        {
                            MLog.Log($"JSON Deserialization error: {jsonEx.Message}");
                            return new ResponseDelivery { StatusCode = response.StatusCode };
                        }
                    }
                    else
                    {
                        // 401 and 488 are logged as a bad access key and 404 as an unknown URL.
                        // Any other failure code is only returned.
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == (System.Net.HttpStatusCode)488)
                        {
                            MLog.Log("Bad AccessKey");
                        }
                        else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            MLog.Log($"URL not found: {fullUrl}");
                        }

                        // Return the status code for better error handling upstream
                        return new ResponseDelivery
                        {
                            StatusCode = response.StatusCode
                        };
                    }
                }
            }
            catch (Exception e)
            {
                MLog.Log($"API request error: {e.Message}");
            }

            // Default return for exceptions
            return new ResponseDelivery();
        }

        /// <summary>
        /// Rebuilds both arrays from the server list and keeps them the same length. An entry
        /// missing a title or queues is skipped in both arrays. A null array leaves the current
        /// choices untouched. For example, the two entries shown below give two arrays of three,
        /// each starting with null.
        /// </summary>
        void InitDeliveryOptions(JArray delivery)
        {
            if (delivery != null)
            {
                List<string> deliveryPrioNew = new List<string>();
                List<string> deliveryLabelsNew = new List<string>();

                // The first entry
                deliveryPrioNew.Add(null);
                deliveryLabelsNew.Add(null);

                foreach (var jsonDelivery in delivery)
                {
                    // ---
                    // --- {
                    // ---   "delivery": [
                    // ---     {
                    // ---       "title": "Vellevio",
                    // ---       "queues": "cert,notification"
                    // ---     },
                    // ---     {
                    // ---       "title": "Whatsapp",
                    // ---       "queues": "whatsapp,cert"
                    // ---     }
                    // ---   ]
                    // --- }                    
                    string jsonTitle = jsonDelivery["title"]?.ToString();
                    string jsonQueues = jsonDelivery["queues"]?.ToString();

                    if (jsonTitle != null && jsonQueues != null)
                    {
                        deliveryLabelsNew.Add(jsonTitle);
                        deliveryPrioNew.Add(jsonQueues);
                    }
                }

                // Assigned only after the loop completes. If reading an entry throws, the
                // exception reaches the caller's catch and the previous arrays stay in place.
                deliveryLabels = deliveryLabelsNew.ToArray();
                deliveryPrio = deliveryPrioNew.ToArray();
            }
        }

        /// <summary>
        /// Fetches the customer-wide options with an x-spf-filter header of "1". The typed result
        /// of ExecuteAsync is not used: the body is parsed again with Newtonsoft, which leaves
        /// Delivery as a JArray for the cast below.
        /// </summary>
        public async Task<ResponseDelivery> ApiCustomerDeliveryOptions()
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            var client = new RestClient(AddinModule.CurrentInstance.API_URL) { UserAgent = Utilities.UserAgent() };

            var request = new RestRequest("/v1/ak/customer/deliveryoptions", Method.GET);

            request.AddHeader("x-access-key", AccessKey);
            request.AddHeader("x-spf-filter", "1");

            try
            {
                // ---
                // --- Get all delivery options for this customer
                // --- 
                var response = await client.ExecuteAsync<ResponseDelivery>(request);
                if (response.IsSuccessful)
                {
                    ResponseDelivery responseObj = JsonConvert.DeserializeObject<ResponseDelivery>(response.Content);
                    responseObj.StatusCode = response.StatusCode;

                    // Delivery choices change only when Success is true. MOTD and LatestAddinInfo
                    // are overwritten on any 2xx reply, so they become null when the body omits
                    // them.
                    if (responseObj.Success)
                    {
                        // "as JArray" yields null for any other JSON shape, and
                        // InitDeliveryOptions then keeps the old arrays.
                        JArray jsonDelivery = responseObj.Delivery as JArray;
                        InitDeliveryOptions(jsonDelivery);
                    }

                    MOTD = responseObj.MOTD;
                    LatestAddinInfo = responseObj.Addin;

                    return responseObj;
                }
                else
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == (System.Net.HttpStatusCode)488)
                    {
                        MLog.Log("Bad AccessKey");
                    }
                }
            }
            catch (Exception e)
            {
                MLog.Log(e.Message);
            }

            return new ResponseDelivery();
        }

        /// <summary>
        /// Without an access key or a puid, this returns an empty ResponseStatus and sends no
        /// request. Otherwise the puid goes in the x-puid header.
        /// </summary>
        public async Task<ResponseStatus> ApiMailStatus(string puid)
        {
            if (String.IsNullOrEmpty(AccessKey) || String.IsNullOrEmpty(puid))
            {
                return new ResponseStatus();
            }

            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            var client = new RestClient(AddinModule.CurrentInstance.API_URL) { UserAgent = Utilities.UserAgent() };
            var request = new RestRequest("/v1/ak/outbound/status", Method.GET);

            request.AddHeader("x-access-key", AccessKey);
            request.AddHeader("x-puid", puid);

            try
            {
                // ---
                // --- Ask status for this puid
                // --- 
                var response = await client.ExecuteAsync<ResponseStatus>(request);
                if (response.IsSuccessful)
                {
                    ResponseStatus responseObj = JsonConvert.DeserializeObject<ResponseStatus>(response.Content);
                    responseObj.StatusCode = response.StatusCode;

                    return responseObj;
                }
                else
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == (System.Net.HttpStatusCode)488)
                    {
                        MLog.Log("Bad AccessKey");
                    }
                }
            }
            catch (Exception e)
            {
                MLog.Log(e.Message);
            }

            return new ResponseStatus();
        }

        /// <summary>
        /// True once a non-empty access key has been loaded. The constructor starts the key at
        /// String.Empty, and HandleRegistry never stores an empty one.
        /// </summary>
        public bool GotAccess()
        {
            return AccessKey != String.Empty;
        }

        /// <summary>
        /// Writes only the two bool settings, to the current user's key. SetValue stores a bool as
        /// the string "True" or "False", which Convert.ToBoolean in HandleRegistry reads back.
        /// </summary>
        public void SaveToRegistry()
        {
            try
            {
                RegistryKey rk = Registry.CurrentUser.CreateSubKey("Software\\DorreBex");
                rk.SetValue("AskForAllMails", AskForAllMails);
                rk.SetValue("SendAllMailsSecure", SendAllMailsSecure);
                rk.Close();
            }
            catch (Exception e)
            {
                MLog.Log(e.Message);
            }
        }

        /// <summary>
        /// Removes the same two values. Passing false makes DeleteValue skip absent values instead
        /// of throwing. After that, the machine-wide settings apply again on the next load.
        /// </summary>
        public void ClearRegistry()
        {
            try
            {
                RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\DorreBex", true);
                if (rk != null)
                {
                    rk.DeleteValue("AskForAllMails", false);
                    rk.DeleteValue("SendAllMailsSecure", false);
                    rk.Close();
                }
            }
            catch (Exception e)
            {
                MLog.Log(e.Message);
            }
        }

        /// <summary>
        /// Reads three sources in order: the 64-bit machine view, the 32-bit machine view, then the
        /// current user. Each goes through HandleRegistry, so a later source overrides any value it
        /// defines. An exception in the machine reads skips the rest of them but not the user read.
        /// </summary>
        public void LoadFromRegistry()
        {
            // ---
            // --- Global reg settings
            // ---
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey vellevioKey = baseKey.OpenSubKey(@"SOFTWARE\DorreBex"))
                    {
                        if (vellevioKey != null)
                        {
                            HandleRegistry(vellevioKey);
                        }
                    }
                }
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey vellevioKey = baseKey.OpenSubKey(@"SOFTWARE\DorreBex"))
                    {
                        if (vellevioKey != null)
                        {
                            HandleRegistry(vellevioKey);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MLog.Log(e.Message);
            }


            // ---
            // --- Local user override
            // ---
            try
            {

                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\DorreBex"))
                {
                    if (rk != null)
                    {
                        HandleRegistry(rk);
                    }
                }
            }
            catch (Exception e)
            {
                MLog.Log(e.Message);
            }
        }

        /// <summary>
        /// Each value is applied only when present, so a source can override single settings.
        /// Booleans go through Convert.ToBoolean. A DWORD 1 or the string "True" gives true, while
        /// the string "1" throws; that is logged and the earlier value is kept.
        /// </summary>
        private void HandleRegistry(RegistryKey rk)
        {
            if (rk != null)
            {
                object rv = rk.GetValue("AskForAllMails");
                if (rv != null)
                {
                    try
                    {
                        AskForAllMails = (rv != null && Convert.ToBoolean(rv));
                    }
                    catch (Exception e)
                    {
                        MLog.Log(e.Message);
                    }
                }

                rv = rk.GetValue("SendAllMailsSecure");
                if (rv != null)
                {
                    try
                    {
                        SendAllMailsSecure = (rv != null && Convert.ToBoolean(rv));
                    }
                    catch (Exception e)
                    {
                        MLog.Log(e.Message);
                    }
                }

                if (rk.GetValue("AccessKey") != null)
                {
                    // The cast throws if AccessKey is stored as a non-string. That exception is
                    // not caught here: it reaches LoadFromRegistry's catch and skips the remaining
                    // values of this source. An empty string leaves the earlier key.
                    string ak = (string)rk.GetValue("AccessKey");
                    if (!string.IsNullOrEmpty(ak))
                    {
                        AccessKey = ak;
                    }
                }

                if (rk.GetValue("URL") != null)
                {
                    // ApiURL is only stored here; the Api methods build their requests from
                    // AddinModule.CurrentInstance.API_URL.
                    string url = (string)rk.GetValue("URL");
                    if (!string.IsNullOrEmpty(url))
                    {
                        ApiURL = url;
                    }
                }

                rv = rk.GetValue("LookupIncludeExchangeUsers");
                if (rv != null)
                {
                    try
                    {
                        LookupIncludeExchangeUsers = (rv != null && Convert.ToBoolean(rv));
                    }
                    catch (Exception e)
                    {
                        MLog.Log(e.Message);
                    }
                }

                rv = rk.GetValue("LookupCacheMinutes");
                if (rv != null)
                {
                    try
                    {
                        // Accepts a DWORD or a numeric string such as "15". Anything else is
                        // logged and leaves the previous minutes.
                        LookupCacheMinutes = Convert.ToInt32(rv);
                    }
                    catch (Exception e)
                    {
                        MLog.Log(e.Message);
                    }
                }
            }
        }
    }
}
