/*
 * Checks each stored SIN connection setting by sending a test request to its server, logging the
 * setting's details and the reply into a TestResult, and marking the test failed on any
 * unsuccessful reply or exception. Run opens one connection from the control database factory,
 * loads every SinSetting, and for each one calls SinMessaging.SendTest. When the reply reports
 * SUCCESS, it saves any account name or password carried in the reply and then sends a canned
 * multipart MHT message built by GetTestMHTFile. Progress advances twice per setting, and the
 * connection is released in a finally block on every exit path, including cancellation.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using GalnoBex.Debugging;
using Alravik.VisualCasino.BL;

namespace Alravik.VisualCasino.Tests
{
    /// <summary>
    /// Runs as an ITest, so the host calls InitTest before Run and reads results, progress and
    /// cancellation through the shared TestResult.
    /// </summary>
    public class SinTest : ITest
    {
        #region ITest Members
        /// <summary>
        /// The setter discards any assigned value, so the name is fixed.
        /// </summary>
        public string TestName
        { get { return "Visual Casino 7 SIN Test"; } set { } }

        /// <summary>
        /// Sets Total to 2 only until Run replaces it with two steps per setting, once the number
        /// of settings is known.
        /// </summary>
        public void InitTest(TestResult testResult)
        {
            testResult.Total = 2;
            testResult.Progress = 0;
        }

        /// <summary>
        /// A cancellation check comes before any database work, at the top of each setting, and
        /// right after the network call, so a cancel stops at the next check and leaves Pass false.
        /// </summary>
        public void Run(TestResult testResult)
        {
            if (testResult.RequestCancel)
            {
                testResult.Pass = false;
                testResult.AddMessage("User Cancelled");
                return;
            }

            // Local verdict that starts true and is written to testResult.Pass only after every
            // setting has been processed.
            bool pass = true;
            var dbFac = Database2.ControlDbFactory;
            var cn = dbFac.CreateConnection();
            // The try has no catch of its own, so an error while loading settings propagates out
            // of Run after the connection is disposed.
            try
            {
                var recSet = SinSetting.GetAllList(cn, null);
                // Each setting counts two steps: one after SendTest and one at the bottom of the
                // loop. With 3 settings, Total is 6. With none, Total is 0 and Pass ends up true.
                testResult.Total = recSet.Count * 2;
                testResult.Progress = 0;

                foreach (var setting in recSet)
                {
                    // Per-setting try, so an exception from one setting is logged and counted as a
                    // failure while the loop moves on to the next setting.
                    try
                    {
                        if (testResult.RequestCancel)
                        {
                            testResult.Pass = false;
                            testResult.AddMessage("User Cancelled");
                            return;
                        }

                        // Captured before Fetch, so the SendMessage call below uses these values
                        // even if the reply leads to a new password being saved.
                        string server = setting.SinServer;
                        string station = setting.SinStationId;
                        string password = setting.SinPassword;

                        testResult.AddMessage("-------------------------------------");
                        testResult.AddMessage("Property: " + setting.PropertyName);
                        testResult.AddMessage("Sin Account Name: " + setting.SinAccountName);
                        testResult.AddMessage("Sin Server: " + setting.SinServer);
                        testResult.AddMessage("Sin Station ID: " + setting.SinStationId);
                        // Only shows whether a password is set, printing asterisks or nothing
                        // instead of the value.
                        testResult.AddMessage("Sin Password: " + (string.IsNullOrEmpty(setting.SinPassword) ? string.Empty : "********"));
                        testResult.AddMessage("Sin Polling Interval: " + setting.SinPollingInterval);
                        testResult.AddMessage("Sin Polling Machine: " + setting.SinPollingMachine);
                        testResult.AddMessage("Sin Polling Run as Service: " + setting.RunAsService.ToString());
                        testResult.AddMessage("Machine Name: " + Environment.MachineName);
                        testResult.AddMessage("CLR Version: " + Environment.Version?.ToString());

                        bool bSuccessful;
                        // The boolean out-value and the returned text are checked separately. The
                        // transport can report success while the text lacks SUCCESS.
                        string res = SinMessaging.SendTest(server, station, password, "vTest", out bSuccessful);
                        // First of the two progress steps for this setting. It is skipped if
                        // SendTest throws, so only the step at the bottom of the loop is counted
                        // then.
                        testResult.Progress++;
                        if (testResult.RequestCancel)
                        {
                            testResult.Pass = false;
                            testResult.AddMessage("User Cancelled");
                            return;
                        }

                        testResult.AddMessage("Successful: " + bSuccessful.ToString());
                        testResult.AddMessage("Result: " + res);

                        // Both operands are evaluated because & is used. Only this branch updates
                        // the stored setting and sends the test message.
                        if (res.Contains("SUCCESS") & bSuccessful)
                        {
                            // parse out the password & username if different
                            string[] values = res.Split(new[] { "SUCCESS", ":USERNAME=", ":PASSWORD=" }, StringSplitOptions.RemoveEmptyEntries);

                            bool bUpdated = false;
                            // Fetch is given this connection, no transaction, the setting's own
                            // RecordID and the select text from GetPropertiesSelectFrom, before
                            // its fields are compared with the reply.
                            setting.Fetch(cn, default(DbTransaction), setting.RecordID, SinSetting.GetPropertiesSelectFrom());
                            // The first piece is always treated as the account name. The password
                            // is only considered when a second piece exists.
                            if (setting.SinAccountName != values[0])
                            {
                                setting.SinAccountName = values[0];
                                bUpdated = true;
                            }
                            if ((values.Length > 1) && (setting.SinPassword != values[1]))
                            {
                                setting.SinPassword = values[1];
                                bUpdated = true;
                            }

                            // Saves only when a field differs, so an unchanged reply causes no
                            // write.
                            if (bUpdated)
                            {
                                // SetModifiedFlag is called before Save on the same connection.
                                setting.SetModifiedFlag();
                                setting.Save(cn);
                            }

                            // Test send message
                            testResult.AddMessage("Sending Test Message: " + res);
                            // GetTestMHTFile fills in the current date placeholders on every call,
                            // so each message carries the time at which it was sent.
                            res = SinMessaging.SendMessage(server, station, password, GetTestMHTFile());
                            testResult.AddMessage("SendMessage Result: " + res);
                        }
                        else if (!bSuccessful)
                        {
                            pass = false;
                        }
                    }
                    catch (Exception exc)
                    {
                        // Any exception for this setting, including one from Fetch, Save or
                        // SendMessage, fails the whole test. The message and stack trace go into
                        // the log.
                        pass = false;
                        testResult.AddMessage("Exception: " + exc.Message);
                        testResult.AddMessage("Stack Trace: " + exc.StackTrace);
                    }
                    // Second progress step. It runs after the catch, so it is counted even when
                    // the setting threw.
                    testResult.Progress++;
                } // each station

                // Reached only when no cancellation return happened. A cancel sets Pass false
                // directly and skips this line.
                testResult.Pass = pass;
            }
            finally
            {
                // Runs on normal completion, on each cancellation return and on an exception
                // escaping Run, always handing the connection back to the same factory that
                // created it.
                dbFac.DisposeConnection(cn);
            }
        } // Run

        /// <summary>
        /// Returns a complete multipart MIME document with an HTML part, an XML part and a base64
        /// image part sharing one boundary. Date fields hold @-prefixed tokens that are filled in
        /// on return.
        /// </summary>
        static string GetTestMHTFile()
        {
            const string sMsg = "From: <Created by Visual Casino 8>\r\nSubject: Test, Test Form \r\nDate: 2/20/2015 1:08:46 PM\r\nMIME-Version: 1.0\r\nContent-Type: multipart/related;\r\n\ttype=\"text/html\";\r\n\tboundary=\"----=_NextPart_VCIV\"\r\nX-MimeOLE: Produced By VCVI\r\n\r\nThis is a multi-part message in MIME format.\r\n\r\n------=_NextPart_VCIV\r\nContent-Type: text/html;\r\n\tcharset=\"utf-8\"\r\nContent-Transfer-Encoding: quoted-printable\r\nContent-Location: file://\r\n\r\n=EF=BB=BF<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.0 Transitional//EN\">\r\n<HTML><HEAD>\r\n  <TITLE>Test, Test Form </TITLE>\r\n  <style TYPE=3D\"text/css\">\r\n  <!--\r\n    .sectiontable { align: center; margin: 0px; padding: 0px; border: 0px; border-spacing: 0px; border-collapse: collapse; width: 600px; }\r\n    .sectionrow   { padding: 0px; border-top: 1px solid black; }\r\n    .section      { padding: 0px; border-top: 1px solid black; font-family: Verdana, Arial, Helvetica, sans-serif; font-weight: 900; font-size: 15px; color: #606060; }\r\n    .itemheading  { font-family: Verdana, Arial, Helvetica, sans-serif; font-weight: 400; font-size: 10px; color: #000000; width: 70px; }\r\n    .item         { font-family: Verdana, Arial, Helvetica, sans-serif; font-weight: 900; font-size: 14px; color: #000000; }\r\n    .primaryname  { font-family: Verdana, Arial, Helvetica, sans-serif; font-weight: 900; font-size: 20px; color: #000000; }\r\n  -->\r\n  </style>\r\n</HEAD>\r\n<BODY>\r\n<table>\r\n    <TR>\r\n      <TD><IMG width=3D\"200\" src=3D\"file://JPG00.JPG\"></TD>\r\n      <TD></TD>\r\n      <TD></TD>\r\n    </TR>\r\n</table><br>\r\n\r\n<table class=3D\"sectiontable\">\r\n  <tr class=3D\"sectionrow\">\r\n    <td class=3D\"section\" width=3D\"175\" valign=3D\"top\">Names</td>\r\n    <td class=3D\"section\"><table>\r\n  <tr><td class=3D\"itemheading\" align=3D\"right\">Primary: </td><td class=3d\"primaryname\">Test, Test Form </td></tr>            \r\n\r\n    </table></td>\r\n  </tr>\r\n  <tr class=3D\"sectionrow\">\r\n    <td class=3D\"section\" width=3D\"175\" valign=3D\"top\">Profile</td>\r\n    <td class=3D\"section\"><table>\r\n      <tr><td class=3D\"itemheading\" align=3D\"right\">Race: </td><td class=3d\"item\">N/A</td></tr>\r\n      <tr><td class=3D\"itemheading\" align=3D\"right\">Gender: </td><td class=3d\"item\">N/A</td></tr>\r\n      <tr><td class=3D\"itemheading\" align=3D\"right\">Hair Color: </td><td class=3d\"item\"></td></tr>\r\n      <tr><td class=3D\"itemheading\" align=3D\"right\">Eye Color: </td><td class=3d\"item\"></td></tr>\r\n    </table></td>\r\n  </tr>\r\n  <tr class=3D\"sectionrow\">\r\n    <td class=3D\"section\" width=3D\"175\" valign=3D\"top\">Keywords</td>\r\n    <td class=3D\"section\"><table>\r\n    </table></td>\r\n  </tr>\r\n    <tr class=3D\"sectionrow\">\r\n    <td class=3D\"section\" width=3D\"175\" valign=3D\"top\">Groups</td>\r\n    <td class=3D\"section\"><table>\r\n    </table></td>\r\n  </tr>\r\n  <tr class=3D\"sectionrow\">\r\n    <td class=3D\"section\" width=3D\"175\" valign=3D\"top\">Record</td>\r\n    <td class=3D\"section\"><table>\r\n      <tr><td class=3D\"itemheading\" align=3D\"right\">Comment: </td><td class=3d\"item\">Testing MHT Message</td></tr>\r\n    </table></td>\r\n  </tr>\r\n  <tr class=3D\"sectionrow\">\r\n    <td class=3D\"section\" width=3D\"175\" valign=3D\"top\">SIN Message</td>\r\n    <td class=3D\"section\"><table>\r\n      <tr><td class=3D\"itemheading\" align=3D\"right\">Alert #: </td><td class=3d\"item\">-1</td></tr>\r\n      <tr><td class=3D\"itemheading\" align=3D\"right\">Status: </td><td class=3d\"item\"></td></tr>\r\n      <tr><td class=3D\"itemheading\" align=3D\"right\">Origin: </td><td class=3d\"item\">Z - SIN Administrator LV - D</td></tr>\r\n      <tr><td class=3D\"itemheading\" align=3D\"right\">Date: </td><td class=3d\"item\">@DATE</td></tr>\r\n      <tr><td class=3D\"itemheading\" align=3D\"right\">SIN Date Time: </td><td class=3d\"item\">@DATE</td></tr>\r\n    </table></td>\r\n  </tr>\r\n  <tr class=3D\"sectionrow\">\r\n    <td class=3D\"section\" width=3D\"175\" valign=3D\"top\">SIN Destination</td>\r\n    <td class=3D\"section\"><table>\r\n\r\n      <tr><td class=3D\"itemheading\" align=3D\"right\">     1. : </td><td class=3d\"item\">Z - SIN Administrator LV - D</td></tr>\r\n\r\n    </table></td>\r\n  </tr>\r\n</table>\r\n<br>\r\n</BODY>\r\n<HEAD>\r\n  <META HTTP-EQUIV=3D\"Pragma\" CONTENT=3D\"no-cache\">\r\n  <META HTTP-EQUIV=3D\"Expires\" CONTENT=3D\"-1\">\r\n</HEAD>\r\n</HTML>\r\n\r\n\r\n------=_NextPart_VCIV\r\nContent-Type: text/xml\r\nPrivateCategory: FALSE\r\n\r\n<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\r\n<entity>\r\n<Primary>\r\n<Last>Test</Last>\r\n<First>Test Form</First>\r\n<Middle></Middle></Primary>\r\n<PersonType>Patron</PersonType>\r\n<CID>False</CID>\r\n<Race>N/A</Race>\r\n<Gender>N/A</Gender>\r\n<Height></Height>\r\n<Weight></Weight>\r\n<Hair Color></Hair Color>\r\n<Eye Color></Eye Color>\r\n<Identification></Identification>\r\n<Vehicle></Vehicle>\r\n<History></History>\r\n<CreatedByCustomerCode></CreatedByCustomerCode>\r\n<CreatedByCustomerID></CreatedByCustomerID>\r\n<Person ID></Person ID>\r\n<Category></Category>\r\n<Comment>Testing MHT Message</Comment>\r\n<Last Update>\r\n\r\n<Year>@YEAR</Year>\r\n\r\n<Month>@MONTH</Month>\r\n\r\n<Day>@DAY</Day></Last Update>\r\n<SIN Alert #>-1</SIN Alert #>\r\n<SIN Status ID></SIN Status ID>\r\n<SIN Origin ID>179</SIN Origin ID>\r\n<SIN Origin Name>Z - SIN Administrator LV - D</SIN Origin Name>\r\n<SIN Date>\r\n\r\n<Year>@YEAR</Year>\r\n\r\n<Month>@MONTH</Month>\r\n\r\n<Day>@DAY</Day></SIN Date>\r\n<SIN Date DT>@DATEDT</SIN Date DT>\r\n<SIN Destination ID>179</SIN Destination ID>\r\n<SIN Destination Name>Z - SIN Administrator LV - D</SIN Destination Name>\r\n<OccurrenceType></OccurrenceType>\r\n<Occurrence Notes></Occurrence Notes></entity>\r\n\r\n------=_NextPart_VCIV\r\nContent-Type: image/jpg\r\nContent-Transfer-Encoding: base64\r\nImageNumber:1\r\nContent-Location: file://JPG00.JPG\r\nEncoded-Length: 14385\r\nCRC: 33187\r\n\r\n/9j/4AAQSkZJRgABAQEAYABgAAD/2wBDAAMCAgMCAgMDAwMEAwMEBQgFBQQEBQoHBwYIDAoMDAsKCwsNDhIQDQ4RDgsLEBYQERMUFRUVDA8XGBYUGBIUFRT/2wBDAQMEBAUEBQkFBQkUDQsNFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBT/wAARCAJwAwADASIAAhEBAxEB/8QAHwAAAQUBAQEBAQEAAAAAAAAAAAECAwQFBgcICQoL/8QAtRAAAgEDAwIEAwUFBAQAAAF9AQIDAAQRBRIhMUEGE1FhByJxFDKBkaEII0KxwRVS0fAkM2JyggkKFhcYGRolJicoKSo0NTY3ODk6Q0RFRkdISUpTVFVWV1hZWmNkZWZnaGlqc3R1dnd4eXqDhIWGh4iJipKTlJWWl5iZmqKjpKWmp6ipqrKztLW2t7i5usLDxMXGx8jJytLT1NXW19jZ2uHi4+Tl5ufo6erx8vP09fb3+Pn6/8QAHwEAAwEBAQEBAQEBAQAAAAAAAAECAwQFBgcICQoL/8QAtREAAgECBAQDBAcFBAQAAQJ3AAECAxEEBSExBhJBUQdhcRMiMoEIFEKRobHBCSMzUvAVYnLRChYkNOEl8RcYGRomJygpKjU2Nzg5OkNERUZHSElKU1RVVldYWVpjZGVmZ2hpanN0dXZ3eHl6goOEhYaHiImKkpOUlZaXmJmaoqOkpaanqKmqsrO0tba3uLm6wsPExcbHyMnK0tPU1dbX2Nna4uPk5ebn6Onq8vP09fb3+Pn6/9oADAMBAAIRAxEAPwD1qm0UVZyBRRRVCYUUUUCCiiigAooooAKVqSlaqQ0JTKfTKYwooooAWlWkpVqZASUUUViSFFFFABRRRQAUUUUARt0ptObpTaooKKKKYBRRRQAUUUUAGaM02igaHUU2nUFBRRRVEBRRRQAUUUVIBRRRQAUUUUAFNp1FADaKVqSgApVpKVaaAWiiimSI1JStSUFBRRRQAUUUUAFFFFWAU4U2nCkyluFFFFZmgUtJS0EDqKKKACnZptFAD6KRaWqAKa1OprUEsjooooICiiigApWpKVqpDQlFFFMYUUUUAFFFFNAFFFFUAUUUUAFL/y0X8KSl/5aL+FMTHUUUVzDCiiiqEwooooEFFFFABRRRQAUrUlK1UhoSmU+mUxhRRRQAU8cUyn0mAu6jdSUVkAu6jdSUUALuo3UlFAC7qbkUU2gBd1JRRTAKKKKACiiigBCaN1DUlAwopM0ZoKFpd1NpaAHCikWlp3FYKcopynLSbHbNSLUIOQl6t1p2E3nUY/7iVdhcNUdW66ep7hjkIC2EhzgsMElKgPnY/wl3nRhQ9JnS5ioyNv/aADAMBAAIRAxEAPwD1qm0UVZyBRRRVCYUUUUCCiiigAooooAKVqSlaqQ0JTKfTKYwooooAWlWkpVqZASUUUViSFFFFABRRRQAUUUUARt0ptObpTaooKKKKYBRRRQAUUUUAGaM02igaHUU2nUFBRRRVEBRRRQAUUUVIBRRRQAUUUUAFNp1FADaKVqSgApVpKVaaAWiiimSI1JStSUFBRRRQAUUUUAFFFFWAU4U2nCkyluFFFFZmgUtJS0EDqKKKACnZptFAD6KRaWqAKa1OprUEsjooooICiiigApWpKVqpDQlFFFMYUUUUAFFFFNAFFFFUAUUUUAFL/y0X8KSl/5aL+FMTHUUUVzDCiiiqEwooooEFFFFABRRRQAUrUlK1UhoSmU+mUxhRRRQAU8cUyn0mAu6jdSUVkAu6jdSUUALuo3UlFAC7qbkUU2gBd1JRRTAKKKKACiiigBCaN1DUlAwopM0ZoKFpd1NpaAHCikWlp3FYKcopynLSbHbNSLUIOQl6t1p2E3nUY/7iVdhcNUdW66ep7hjkIC2EhzgsMElKgPnY/wl3nRhQ9JnS5ioyNv/ZAA==\r\n\r\n\r\n------=_NextPart_VCIV--";
            // @DATEDT must be replaced before @DATE, because replacing @DATE first would also
            // match the start of @DATEDT and leave a stray "DT" after the date. Year, month and
            // day come from int.ToString, so month 3 becomes "3", not "03". The "G" format depends
            // on the current culture. DateTime.Now is read separately for each token, so values
            // can differ if the clock passes midnight between the reads.
            return sMsg.Replace("@DATEDT", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Replace("@YEAR", DateTime.Now.Year.ToString()).Replace("@MONTH", DateTime.Now.Month.ToString()).Replace("@DAY", DateTime.Now.Day.ToString()).Replace("@DATE", DateTime.Now.ToString("G"));
        }

        #endregion
    }
}
