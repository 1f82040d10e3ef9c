// Stand-in for StudyGuard's licence server and PIN-recovery mail server, which can't be had here.
// It answers the three posts that LicenseForm and RecoverPinForm make, on http://127.0.0.1:<port>/ :
//   activate.php   always refuses: no licence key passes here.
//   pin_start.php  makes a random 6-digit code for the posted email and machine, good for 10 minutes,
//                  and "mails" it by printing the address and the code on its own output.
//   pin_verify.php accepts only the last code made for that email and machine, before it runs out, once.
// Start: mono LicenseServerStub.exe <port>, then point StudyGuard at http://127.0.0.1:<port>/studyguard/lic/ (HKLM\SOFTWARE\StudyGuard LicBase)
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace LicenseServerStub
{
    static class Program
    {
        private class PinCode { public string Code; public DateTime ExpiresUtc; }

        private static readonly Dictionary<string, PinCode> Codes = new Dictionary<string, PinCode>();
        private static readonly Random Rng = new Random();

        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("StudyGuard licence server stand-in on " + string.Join(" ", listener.Prefixes));
            while (true)
            {
                var ctx = listener.GetContext();
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                var answer = Answer(Path.GetFileName(ctx.Request.Url.AbsolutePath), HttpUtility.ParseQueryString(body));
                byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(answer));
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
            }
        }

        private static Dictionary<string, object> Answer(string page, NameValueCollection form)
        {
            string who = form["email"] + "|" + form["machine"];
            PinCode pin;
            switch (page)
            {
                case "activate.php":
                    return Reply(false, "このライセンスサーバーは代替品のため、ライセンスを有効化できません。");
                case "pin_start.php":
                    if (string.IsNullOrWhiteSpace(form["email"])) return Reply(false, "メールアドレスがありません");
                    pin = new PinCode { Code = Rng.Next(0, 1000000).ToString("D6"), ExpiresUtc = DateTime.UtcNow.AddMinutes(10) };
                    Codes[who] = pin;
                    Console.WriteLine("MAIL to " + form["email"] + ": StudyGuard PIN code " + pin.Code);
                    return Reply(true, "sent");
                case "pin_verify.php":
                    if (!Codes.TryGetValue(who, out pin) || pin.Code != form["code"] || DateTime.UtcNow > pin.ExpiresUtc)
                        return Reply(false, "コードが違うか、有効期限が切れています");
                    Codes.Remove(who);
                    return Reply(true, "verified");
            }
            return Reply(false, "unknown request: " + page);
        }

        private static Dictionary<string, object> Reply(bool ok, string message)
        {
            return new Dictionary<string, object> { { "ok", ok }, { "message", message } };
        }
    }
}
