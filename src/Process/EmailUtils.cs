/*
 * Sends an HTML email to a list of addresses on a background task, using SMTP settings read from
 * the Mail JSON column of tbl_Settings. Send returns as soon as the task starts, so the caller
 * gets no result and no exception back. Each outcome is recorded through LogManager with
 * routeInfo: bad settings, an empty list, a successful send or a failed one. Inside the task the
 * settings are loaded and checked first, then the certificate callback, the client and the message
 * are built, and the send comes last.
 */
using BLL.Log;
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace BLL.Process
{
    public class EmailUtils
    {
        /// <summary>
        /// When useTemplate is true, the body is wrapped in the styled layout with subject as its
        /// heading. An attachment, when given, is sent as a single .xlsx file.
        /// </summary>
        public static void Send(List<string> contact, string subject, string body, LogManager.RouteInfo routeInfo, bool useTemplate = false, byte[] attachment = null, string attachmentName = null)
        {
            // The started task is not returned, so exceptions thrown below stay on the task and
            // the log entries are their only record.
            Task.Factory.StartNew((Action)(() =>
            {
                using (DashboardAppDataEntities db = new DashboardAppDataEntities())
                {
                    tbl_Settings settings = Settings.GetSettings(db);
                    // A null Mail column is read as "{}". That gives a MailModel with every field
                    // unset, which the host check below then rejects.
                    MailModel mail = JsonConvert.DeserializeObject<MailModel>(settings.Mail ?? "{}");
                    try
                    {
                        // The stored password is decoded with routeInfo. If decoding throws, the
                        // value is kept as stored.
                        mail.password = Security.Obfuscator.DeObfuscate(mail.password, routeInfo);
                    }
                    catch (Exception) { }
                    if (mail.host == null)
                    {
                        LogManager.Instance.Log(routeInfo, entityType: "Email", operation: "Check", resultCode: "Failed", subjectName: null, Detail: "تنظیمات ایمیل در سرور درست نیست");
                        throw new Exception("تنظیمات ایمیل در سرور درست نیست");
                    }

                    // Null and empty addresses are dropped. A list made only of such entries is
                    // logged as failed, and nothing is sent.
                    contact = contact.Where(m => !string.IsNullOrEmpty(m)).ToList();
                    if (contact.Count == 0)
                    {
                        string errorMsg = "لیست کاربران خالی است";
                        LogManager.Instance.Log(routeInfo, entityType: "Email", operation: "Check", resultCode: "Failed", subjectName: null, Detail: errorMsg);
                        return;
                    }

                    // The server certificate is accepted at once when its hash equals
                    // mail.approveHash. Otherwise the decision goes to CertificateTools.Validate,
                    // which gets the host, approveHash and the connection details.
                    ServicePointManager.ServerCertificateValidationCallback = delegate (object s, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                    {
                        X509Certificate2 cert2 = new X509Certificate2(certificate);
                        if (Security.CertificateTools.computeHash(cert2).Equals(mail.approveHash ?? ""))
                            return true;

                        return Security.CertificateTools.Validate(certificate, out cert2, mail.host, mail.approveHash, routeInfo, "Email", new { host = mail.host, user = mail.username, port = mail.port, ssl = mail.ssl });
                    };

                    SmtpClient smtp = new SmtpClient();
                    // An unset port falls back to 587, and an unset timeout falls back to 10000
                    // milliseconds.
                    smtp.Port = mail.port ?? 587;
                    smtp.Host = mail.host;
                    smtp.EnableSsl = mail.ssl;
                    smtp.Timeout = mail.timeout ?? 10000;
                    smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    smtp.UseDefaultCredentials = false;

                    smtp.Credentials = new NetworkCredential(mail.username, mail.password);
                    MailMessage message = new MailMessage();
                    // The sender address is the SMTP user name, so that setting must be a valid
                    // email address or MailAddress throws here.
                    message.From = new MailAddress(mail.username);
                    foreach (string i in contact)
                        message.To.Add(new MailAddress(i));

                    // Subject and body are format arguments, not the format string, so braces in
                    // them do not break string.Format. The subject becomes the banner and the body
                    // goes inside a pre block.
                    if (useTemplate)
                        body = string.Format(@"
                                        <div style=""margin: 0;direction: rtl;font-size: 14px;text-align: justify;line-height: 1.7em;background-color: #fff; font-family:'Iran Sans','IranSans',Tahoma;"">
                                            <div style=""padding: 0;  margin: 15px;  background-color: #F9F9F9;  border: 1px solid silver;"">
                                                <div style=""background-color:#4184F3;font-size:22px; margin:0; font-weight:bold; color:#fff; text-align:center;padding:15px;"">
                                                    {0}
                                                </div>
                                                <div style=""padding:15px;"">
                                                    <pre style=""font-family:'Iran Sans','IranSans',Tahoma;"">{1}</pre>
                                                    <br />
                                                    <br />
                                                    <br />
                                                    <p style=""font-size:0.6em; color:#888""> ارسال توسط  <a href=""http://www.dashboard.example"">سامانه داشبورد نمونه</a></p>
                                                </div>
                                            </div>
                                        </div>", subject, body);

                    if (attachment != null)
                    {
                        Stream fileStream = new MemoryStream(attachment);
                        // The attachment name always ends in .xlsx: attachmentName "report" gives
                        // "report.xlsx", and with no name a subject of "Weekly" gives
                        // "Weekly.xlsx".
                        message.Attachments.Add(new Attachment(fileStream, (attachmentName ?? subject) + ".xlsx"));
                    }

                    message.Subject = subject;
                    message.Body = body;
                    message.BodyEncoding = System.Text.Encoding.UTF8;
                    message.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;
                    // The body is sent as HTML whether or not the template was applied.
                    message.IsBodyHtml = true;
                    try
                    {
                        smtp.Send(message);
                        // The log entry holds the recipients, the sender, the subject and the
                        // final body, including any template markup.
                        LogManager.Instance.Log(routeInfo, entityType: "Email", operation: "Send", resultCode: "Ok", subjectName: null, Detail: JsonConvert.SerializeObject(new { Contact = contact, From = mail.username, Subject = subject, Body = body }));
                    }
                    catch (Exception e)
                    {
                        LogManager.Instance.Log(routeInfo, entityType: "Email", operation: "Send", resultCode: "Failed", subjectName: null, Detail: JsonConvert.SerializeObject(new { Contact = contact, From = mail.username, Subject = subject, Body = body, Error = e.Message }));
                        throw e;
                    }
                }
            }));
        }
    }
}
