/*
 * Windows Installer custom actions that pass values between installer session properties and the
 * machine: one stores the computer name in PCNAME, the other copies RELAYIP, RELAYPORT and
 * JWTPUBLICKEY into appsettings.json in the Windows system32\drivers\etc\VOIPTools folder.
 */
using System;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Newtonsoft.Json;

namespace AICustomAction
{
    public partial class CustomActions
    {
        /// <summary>
        /// Sets PCNAME, the machine name that RunScript puts in place of its windomain and PCName
        /// tokens.
        /// </summary>
        [CustomAction]
        public static ActionResult CustomAction1(Session session)
        {
            session["PCNAME"] = Environment.MachineName;
            session.Log("CustomAction1(): PCNAME:" + session["PCNAME"]);
            return ActionResult.Success;
        }

        /// <summary>
        /// Reads the settings file, overwrites three keys and writes the file back; a missing file
        /// or invalid JSON is only logged.
        /// </summary>
        [CustomAction]
        public static ActionResult UpdateJWTSettings(Session session)
        {
            try
            {

                //read appsettings
                string appset_dir = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"system32\drivers\etc\VOIPTools");
                string appset_value = File.ReadAllText(appset_dir + @"\appsettings.json");
                dynamic json;
                json = JsonConvert.DeserializeObject(appset_value);

                // Each of these keys is created if absent and replaced if present.
                json["PrireDorDnsName"] = session["RELAYIP"];
                json["PrireDorPort"] = session["RELAYPORT"];
                json["PublicKey"] = session["JWTPUBLICKEY"];

                session.Log("UpdateJWTSettings():JWTEnable:" + json["JWTEnable"]);

                //update appsettings.json
                string output = JsonConvert.SerializeObject(json, Formatting.Indented);
                // Rewrites the whole file with indented formatting, replacing its previous layout.
                System.IO.File.WriteAllText(appset_dir + @"\appsettings.json", output);
            }
            catch (Exception ex)
            {
                session.Log(ex.Message);
            }

            // Also reached after a caught exception, so this action never fails the install.
            return ActionResult.Success;

        }
    }
}
