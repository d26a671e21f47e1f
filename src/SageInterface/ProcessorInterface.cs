/*
 * Pulls a JSON queue of record requests over HTTP with a bearer token, writes each one into Sage
 * through late-bound COM objects, and posts each outcome back to the queue URL with the request's
 * Id appended. Initialise must run first, because the poll reads every setting from the fields it
 * fills. The poll never throws: any exception ends the run and is logged with the stage reached.
 * That stage is the URL until the queue is loaded, and the engine ProgID after that. The workspace
 * is disconnected even when a write or a post-back fails.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.VisualBasic;
using Newtonsoft.Json;

namespace SageInterface
{
    public class ProcessorInterface
    {
        private string _Version;
        private string _URL;
        private string _Token;
        private string _Username;
        private string _Password;
        private string _Location;

        /// <summary>
        /// Shape of one queued JSON item. Id builds the post-back URL, Type names the Sage object
        /// to create, and Fields maps Sage field names to string values.
        /// </summary>
        private class Request
        {
            public string Id { get; set; }
            public string Type { get; set; }
            public Dictionary<string, string> Fields { get; set; }
        }

        public void Initialise(string version, string url, string token, string username, string password, string location)
        {
            _Version = version;
            _URL = url;
            _Token = token;
            _Username = username;
            _Password = password;
            _Location = location;
        }

        public async Task<List<string>> LoadAndProcessRequestQueueAsync()
        {
            List<string> logging = new List<string>();
            string stage = _URL;
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Add("Authorization", "Bearer " + _Token);
                    // GetStringAsync throws on a non-success status, so a rejected token ends the
                    // run here and is logged against the URL.
                    List<Request> requests = JsonConvert.DeserializeObject<List<Request>>(await client.GetStringAsync(_URL));
                    // An empty queue returns before the COM engine is created, so no Sage
                    // connection is attempted.
                    if (requests.Count == 0)
                    {
                        return logging;
                    }

                    // The ProgID is built from the version, so "32" gives "SDOEngine.32".
                    // Interaction.CreateObject throws if nothing is registered under that name,
                    // and the error is logged with this ProgID.
                    stage = "SDOEngine." + _Version;
                    dynamic engine = Interaction.CreateObject(stage);
                    dynamic workspace = engine.Workspaces.Add("LanreLor");
                    // A refused connection is reported with the engine's LastError text, and no
                    // request is touched or posted back.
                    if (!workspace.Connect(_Location, _Username, _Password, "LanreLor"))
                    {
                        logging.Add("Sage refused to connect to " + _Location + ": " + engine.LastError.Text);
                        return logging;
                    }

                    try
                    {
                        foreach (Request request in requests)
                        {
                            dynamic record = workspace.CreateObject(request.Type);
                            record.AddNew();
                            foreach (KeyValuePair<string, string> field in request.Fields)
                            {
                                record.Fields.Item(field.Key).Value = field.Value;
                            }
                            // The message is either a confirmation or the engine's LastError text,
                            // and it is sent back in both cases.
                            bool success = record.Update();
                            string message = success ? "written to Sage " + request.Type : (string)engine.LastError.Text;
                            string result = JsonConvert.SerializeObject(new { Success = success, Message = message });
                            (await client.PostAsync(_URL + "/" + request.Id, new StringContent(result, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
                            // The log line is added only after the post-back succeeds. A non-2xx
                            // response throws, which stops the loop, so later requests are neither
                            // written nor reported.
                            logging.Add("Request " + request.Id + ": " + message);
                        }
                    }
                    finally
                    {
                        workspace.Disconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                logging.Add("LanreLor queue poll stopped at " + stage + ": " + ex.Message);
            }
            return logging;
        }
    }
}
