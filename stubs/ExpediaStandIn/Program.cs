// Stand-in for Expedia's EQC booking service (booking retrieval and booking confirmation), which can't be
// reached here. Serves the <Booking> elements of the *.xml files in a folder until each is confirmed.
// Usage: ExpediaStandIn.exe PORT BOOKINGFOLDER USERNAME PASSWORD
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace ExpediaStandIn
{
    static class Program
    {
        private static readonly HashSet<string> mConfirmed = new HashSet<string>();

        static void Main(string[] args)
        {
            HttpListener lListener = new HttpListener();
            lListener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/eqc/");
            lListener.Start();
            Console.WriteLine("Expedia stand-in listening on port " + args[0]);
            while (true)
            {
                HttpListenerContext lContext = lListener.GetContext();
                XmlDocument lRequest = new XmlDocument();
                lRequest.Load(lContext.Request.InputStream);
                string lResponse = lContext.Request.Url.AbsolutePath.EndsWith("/bc") ? confirm(lRequest, args[2], args[3]) : retrieve(lRequest, args[1], args[2], args[3]);
                byte[] lBytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + lResponse);
                lContext.Response.ContentType = "text/xml";
                lContext.Response.OutputStream.Write(lBytes, 0, lBytes.Length);
                lContext.Response.Close();
            }
        }

        private static string attribute(XmlDocument pDocument, string pElement, string pAttribute)
        {
            XmlElement lElement = (XmlElement)pDocument.GetElementsByTagName(pElement)[0];
            return lElement == null ? "" : lElement.GetAttribute(pAttribute);
        }

        private static bool authenticated(XmlDocument pRequest, string pUserName, string pPassword)
        {
            return attribute(pRequest, "Authentication", "username") == pUserName && attribute(pRequest, "Authentication", "password") == pPassword;
        }

        private static string retrieve(XmlDocument pRequest, string pFolder, string pUserName, string pPassword)
        {
            const string lRoot = "<BookingRetrievalRS xmlns=\"http://www.expediaconnect.com/EQC/BR/2014/01\">";
            if (!authenticated(pRequest, pUserName, pPassword))
            {
                return lRoot + "<Errors><Error code=\"1001\">Authentication error: invalid username or password</Error></Errors></BookingRetrievalRS>";
            }
            string lHotelID = attribute(pRequest, "Hotel", "id");
            StringBuilder lBookings = new StringBuilder();
            foreach (string lFile in Directory.GetFiles(pFolder, "*.xml"))
            {
                XmlDocument lDocument = new XmlDocument();
                lDocument.Load(lFile);
                foreach (XmlElement lBooking in lDocument.GetElementsByTagName("Booking"))
                {
                    XmlElement lHotel = lBooking["Hotel"];
                    string lKey = lBooking.GetAttribute("id") + "|" + lBooking.GetAttribute("type");
                    if (lHotel != null && lHotel.GetAttribute("id") == lHotelID && !mConfirmed.Contains(lKey))
                    {
                        lBookings.Append(lBooking.OuterXml).Append("\n");
                    }
                }
            }
            return lRoot + "\n<Bookings>\n" + lBookings + "</Bookings>\n</BookingRetrievalRS>";
        }

        private static string confirm(XmlDocument pRequest, string pUserName, string pPassword)
        {
            const string lRoot = "<BookingConfirmRS xmlns=\"http://www.expediaconnect.com/EQC/BC/2007/09\">";
            if (!authenticated(pRequest, pUserName, pPassword))
            {
                return lRoot + "<Errors><Error code=\"1001\">Authentication error: invalid username or password</Error></Errors></BookingConfirmRS>";
            }
            foreach (XmlElement lNumber in pRequest.GetElementsByTagName("BookingConfirmNumber"))
            {
                mConfirmed.Add(lNumber.GetAttribute("bookingID") + "|" + lNumber.GetAttribute("bookingType"));
                Console.WriteLine("Confirmed " + lNumber.GetAttribute("bookingType") + " of booking " + lNumber.GetAttribute("bookingID") + " as " + lNumber.GetAttribute("confirmNumber"));
            }
            return lRoot + "<Success/></BookingConfirmRS>";
        }
    }
}
