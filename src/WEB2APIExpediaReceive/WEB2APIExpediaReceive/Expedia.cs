/*
 * Pulls pending bookings for one hotel code from Expedia's booking-retrieval service, turns them
 * into SdlReservation objects, and posts confirmation numbers back through the
 * booking-confirmation service. RetrieveReservation sends one request through doWebRequest and
 * passes the raw XML text to getReservations. getReservations cuts that text into Booking
 * fragments and parses each one. It builds one reservation per RoomStay, or a bare entry for a
 * cancellation. Rooms that fail checkResInfo, or that lack a room code, are reported by email
 * through sendUndownloadable and left out of the result; a booking without an id is mailed and
 * also returned as a placeholder. notifyExpedia reuses doWebRequest, which calls
 * OverrideValidation before each post, so every request resets process-wide ServicePointManager
 * settings.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using SPMS2CRS;
using APIVenue = SPMS2CRS.SdlVenues.APIVenue;
using RoomInfo = SPMS2CRS.SdlRoomType.RoomInfo;

namespace WEB2APIExpediaReceive
{

    /// <summary>
    /// Only static members; apart from the two endpoint fields, the only shared state is the global
    /// ServicePointManager configuration that OverrideValidation writes.
    /// </summary>
    public class Expedia
    {
        #region "Enums"

        /// <summary>
        /// notifyExpedia sends the member name as text in the bookingType attribute, so renaming a
        /// member changes what the service receives.
        /// </summary>
        public enum BookingType
        {
            Book,
            Cancel,
            Modify
        }

        /// <summary>
        /// Selects both the request root element and the endpoint URL in doWebRequest.
        /// </summary>
        private enum RequestType
        {
            BookingRetrieval,
            BookingConfirmation
        }

        #endregion

        #region "Constants"

        /// <summary>
        /// Read once, when the class is first used; a missing app setting falls back to the
        /// built-in endpoint, but a setting that is present and empty is used as it stands.
        /// </summary>
        private static string mBookingRetrieval = ConfigurationManager.AppSettings["ExpediaBookingRetrieval"] ?? "https://services.expediapartnercentral.com/eqc/br";
        private static string mBookingConfirmation = ConfigurationManager.AppSettings["ExpediaBookingConfirmation"] ?? "https://services.expediapartnercentral.com/eqc/bc";

        #endregion

        #region "Private Methods"

        /// <summary>
        /// Builds the full XML envelope, logs it with the password masked, posts it and returns the
        /// response body; on any failure it logs the exception and returns an empty string, which
        /// getReservations then treats as a response with no bookings.
        /// </summary>
        private static string doWebRequest(APIVenue pVenue, string data, RequestType type, string pHotelCode)
        {
            string results = string.Empty;
            // A missing hotel code is only logged; the request is still sent, with an empty Hotel
            // id.
            if (string.IsNullOrEmpty(pHotelCode))
            {
                SdlDB.WriteLog("No Hotelcode sent :\nVenueID=" + pVenue.ToString() + "\n" + data, pVenue.VenueID, SdlDB.LogType.InternationalAPI);
            }
            try
            {
                HttpWebRequest request = null;
                switch (type)
                {
                    case RequestType.BookingRetrieval:
                        // For retrieval the incoming data argument is discarded, so the body holds
                        // only the authentication and hotel elements.
                        data = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                                "<BookingRetrievalRQ xmlns=\"http://www.expediaconnect.com/EQC/BR/2014/01\">" +
                                    getAuthentication(pVenue, pHotelCode) +
                                "</BookingRetrievalRQ>";
                        request = (HttpWebRequest)WebRequest.Create(mBookingRetrieval);
                        break;
                    case RequestType.BookingConfirmation:
                        // For confirmation the caller's data, such as the BookingConfirmNumbers
                        // block from notifyExpedia, is placed after the authentication elements
                        // inside the root element.
                        data = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                                "<BookingConfirmRQ xmlns=\"http://www.expediaconnect.com/EQC/BC/2007/09\">" +
                                    getAuthentication(pVenue, pHotelCode) +
                                    data +
                                "</BookingConfirmRQ>";
                        request = (HttpWebRequest)WebRequest.Create(mBookingConfirmation);
                        break;
                }
                // Masking looks for the exact password="..." text that getAuthentication writes,
                // so the two formats must change together.
                string logData = string.IsNullOrEmpty(pVenue.ExpediaPassword) ? data : data.Replace("password=\"" + pVenue.ExpediaPassword + "\"", "password=\"****\"");
                SdlDB.WriteLog(logData, pVenue.VenueID, SdlDB.LogType.InternationalAPI);
                // Runs before every post and resets global settings that apply to every
                // HttpWebRequest in the process, not only this one.
                OverrideValidation();
                request.ContentType = "text/xml";
                request.KeepAlive = false;
                request.ProtocolVersion = HttpVersion.Version10;
                request.Method = "POST";
                // ContentLength is taken from the encoded byte count rather than the string
                // length, so the header matches the bytes actually written.
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(data);
                request.ContentLength = bytes.Length;
                // The body must be fully written before GetResponse, which sends the request and
                // throws WebException on HTTP error statuses.
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            results = reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (WebException wex)
            {
                // An error status or a network failure ends here, and results stays empty.
                SdlDB.APIWriteLog(pVenue.VenueID, wex, SdlDB.LogType.InternationalAPI);
            }
            catch (Exception e)
            {
                SdlDB.APIWriteLog(pVenue.VenueID, e, SdlDB.LogType.InternationalAPI);
            }
            return results;
        }

        #endregion

        #region "Public Methods"

        /// <summary>
        /// Accepts the server certificate only when the framework reports no chain, name-mismatch
        /// or missing-certificate errors.
        /// </summary>
        private static bool OnValidateCertificate(Object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        { return sslPolicyErrors == SslPolicyErrors.None; }

        /// <summary>
        /// These are process-wide settings: the callback, the TLS 1.2-only protocol and the
        /// expect-continue flag apply to every later connection the application opens.
        /// </summary>
        public static void OverrideValidation()
        {
            // It is a good practice to determine the validation strategy

            // Validate SSL server certificates
            ServicePointManager.ServerCertificateValidationCallback = OnValidateCertificate;

            // Use TLS only
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Wait until HTTP code 100 is received
            ServicePointManager.Expect100Continue = true;
        }

        /// <summary>
        /// This function is used to return the auth info for expedia
        /// </summary>
        private static string getAuthentication(APIVenue pVenue, string pHotelCode)
        {
            // The values are concatenated directly into attribute text, and doWebRequest splices
            // the result into both request bodies.
            return "<Authentication username=\"" + pVenue.ExpediaUserName + "\" password=\"" + pVenue.ExpediaPassword + "\"/>" +
                    "<Hotel id=\"" + pHotelCode + "\"/>";
        }


        /// <summary>
        /// Returns true when the parse added at least one entry. Entries can be cancellations or
        /// placeholders with Adults of -2, not only bookable rooms, so callers must inspect each
        /// entry.
        /// </summary>
        public static bool RetrieveReservation(APIVenue pVenue, ref ArrayList newResArray, string pHotelCode, List<RoomInfo> pRoomInfos)
        {
            return getReservations(doWebRequest(pVenue, "", RequestType.BookingRetrieval, pHotelCode), pVenue, ref newResArray, pHotelCode, pRoomInfos);
        }

        /// <summary>
        /// Parses the response by string search instead of loading it whole. It cuts out the
        /// Booking fragments and parses each one separately, so a bad booking does not stop the
        /// others. It always replaces newResArray with a new list.
        /// </summary>
        private static bool getReservations(string responseText, APIVenue pVenue, ref System.Collections.ArrayList newResArray, string pHotelCode, List<RoomInfo> pRoomInfos)
        {
            newResArray = new ArrayList();
            XmlNodeList bookings;
            XmlDocument xmlDocument;
            SdlReservation newRes = null;

            // This copy is written to the log in the finally block; guest payment cards are cut
            // out of it below, while the text that gets processed keeps them.
            string sanitizedResponseText = responseText;
            // Any occurrence of the word Error anywhere in the response rejects the whole response
            // before any booking is read.
            if (responseText.Contains("Error"))
            {
                SdlDB.WriteLog("Error : " + responseText, pVenue.VenueID, SdlDB.LogType.InternationalAPI);
                return false;
            }
            else if (responseText.Replace(" ", "").Contains("<Bookings>\n</Bookings>"))
            {
                // Spaces are stripped before the match, so only an empty Bookings element split by
                // a newline is caught here; other empty forms produce no Booking fragments and
                // also end with false.
                SdlDB.WriteLog(responseText, pVenue.VenueID, SdlDB.LogType.InternationalAPI);
                return false;
            }
            string bookingStr = "";
            ArrayList bookingsToProcess = new ArrayList();
            try
            {
                // Each pass takes the first Booking start tag and the first closing tag, then
                // removes that text so the next pass finds the next booking; for example, a start
                // of 120 and an end of 900 give a 780-character slice plus the appended closing
                // tag.
                while (responseText.Contains("<Booking "))
                {
                    int startPos = responseText.IndexOf("<Booking ");
                    int endPos = responseText.IndexOf("</Booking>");
                    // A missing closing tag (IndexOf returns -1), or one that comes before the
                    // start, stops the scan and leaves any later bookings unread.
                    if (endPos - startPos <= 0)
                    {
                        break;
                    }
                    bookingStr = responseText.Substring(startPos, endPos - startPos) + "</Booking>";
                    if (!string.IsNullOrEmpty(bookingStr))
                    {
                        // Walks every PaymentCard in the booking; searching again from
                        // cardStartPos + 1 moves past the card just found.
                        for (int cardStartPos = bookingStr.IndexOf("<PaymentCard "); cardStartPos >= 0; cardStartPos = bookingStr.IndexOf("<PaymentCard ", cardStartPos + 1))
                        {
                            int cardEndPos = bookingStr.IndexOf("</PaymentCard>", cardStartPos);
                            if (cardEndPos - cardStartPos > 0)
                            {
                                string cardStr = bookingStr.Substring(cardStartPos, cardEndPos - cardStartPos) + "</PaymentCard>";
                                // getSingleNode parses the fragment on its own; a fragment that is
                                // not well-formed throws into the outer catch, which ends
                                // processing of the whole response.
                                string name = getSingleNode(cardStr, "PaymentCard/CardHolder/@name");
                                // Only cards whose holder name is something other than the virtual
                                // card name are cut from the logged copy; virtual cards stay in
                                // both copies and are later copied into Remarks.
                                if (!string.IsNullOrEmpty(name) && name != "Expedia VirtualCard")
                                {
                                    sanitizedResponseText = sanitizedResponseText.Replace(cardStr, string.Empty);
                                }
                            }
                        }
                        // Replace removes every identical copy, so booking text that appears twice
                        // is queued only once.
                        responseText = responseText.Replace(bookingStr, "");
                        // Collapses doubled tag openers into a plain closing-tag opener before the
                        // fragment is parsed.
                        bookingStr = bookingStr.Replace("</</", "</");
                        bookingStr = bookingStr.Replace("<</", "</");
                        bookingsToProcess.Add(bookingStr);

                    }
                }
                foreach (string processText in bookingsToProcess)
                {
                    // Records where this booking's rooms start, so the catch below can drop all of
                    // them together.
                    int firstResIndex = newResArray.Count;
                    try
                    {
                        xmlDocument = new XmlDocument();
                        // Every ampersand is escaped before parsing so that bare ampersands in
                        // guest text still load.
                        xmlDocument.LoadXml(processText.Replace("&", "&amp;"));
                        string bookingType = GetNodeNotNull(xmlDocument.SelectSingleNode("Booking/@type"));
                        int roomStays = xmlDocument.SelectNodes("Booking/RoomStay").Count;
                        string bookingID = GetNodeNotNull(xmlDocument.SelectSingleNode("Booking/@id"));
                        // A booking without an id is mailed and added as a placeholder marked by
                        // Adults = -2; none of its room data is read.
                        if (string.IsNullOrEmpty(bookingID))
                        {
                            newRes = new SdlReservation();
                            string sendError = "";
                            string additionalText = "";
                            if (string.IsNullOrEmpty(bookingID))
                            {
                                sendError += "\nNo reservation number specified.";
                            }
                            additionalText += "\n\nThe reason for this was :" + sendError;
                            sendUndownloadable(pVenue, newRes.WebResNumber, additionalText, pHotelCode);
                            newRes.Adults = -2;
                            newResArray.Add(newRes);
                            continue;
                        }
                        // A cancellation carries only the id, hotel code and status; its room
                        // stays are not read and checkResInfo is not applied. Contains matches any
                        // type value that includes the text Cancel.
                        if (bookingType.Contains("Cancel"))
                        {
                            try
                            {
                                newRes = new SdlReservation();
                                newRes.WebResNumber = bookingID;
                                newRes.HotelCode = pHotelCode;
                                newRes.ReservationStatus = bookingType;
                                newResArray.Add(newRes);
                            }
                            catch (Exception err)
                            {
                                SdlDB.WriteLog("Could not load cancelled reservation! " + err.Message, pVenue.VenueID, SdlDB.LogType.InternationalAPI);
                            }
                            continue;
                        }
                        // Produces one reservation per RoomStay, all sharing the booking id; a
                        // booking with two rooms yields two entries with the same WebResNumber.
                        for (int i = 0; i < roomStays; i++)
                        {
                            newRes = new SdlReservation();
                            newRes.addContact(new SdlContact());
                            newRes.HotelCode = pHotelCode;
                            newRes.WebResNumber = bookingID;
                            newRes.ReservationStatus = bookingType;
                            bookings = xmlDocument.GetElementsByTagName("RoomStay");
                            // Each RoomStay is reloaded as its own document so the RoomStay/...
                            // paths resolve within that room alone; querying xmlDocument instead
                            // would return the first room's values.
                            XmlDocument listXmlDocument = new XmlDocument();
                            listXmlDocument.LoadXml(bookings[i].OuterXml);
                            string roomCode = GetNodeNotNull(listXmlDocument.SelectSingleNode("RoomStay/@roomTypeID"));
                            string ratePlanID = GetNodeNotNull(listXmlDocument.SelectSingleNode("RoomStay/@ratePlanID"));
                            // A room without a roomTypeID is mailed about and skipped; the other
                            // rooms of the same booking are still processed.
                            if (roomStays <= 0 || bookings == null || bookings.Count <= 0 || bookings[i] == null || bookings[i].Attributes == null || string.IsNullOrEmpty(roomCode))
                            {
                                string sendError = "";
                                string additionalText = "";
                                if (bookings == null || bookings.Count <= 0 || bookings[i] == null || bookings[i].Attributes == null)
                                {
                                    sendError += "\nNo RoomStays specified.";
                                }
                                if (string.IsNullOrEmpty(roomCode))
                                {
                                    sendError += "\nNo room code specified.";
                                }
                                if (roomStays <= 0)
                                {
                                    sendError += "\nNo RoomStays specified.";
                                }
                                additionalText += "\n\nThe reason for this was :" + sendError;
                                sendUndownloadable(pVenue, newRes.WebResNumber, additionalText, pHotelCode);
                                continue;
                            }
                            newRes.ChannelID = (int)SdlDB.ChannelID.Expedia;
                            // Scans every room info. If several match, the last one's
                            // ProductTypeID wins. If none match, the value stays as created, and
                            // checkResInfo rejects it when it is not positive.
                            for (int r = 0; r < pRoomInfos.Count; r++)
                            {
                                if (pRoomInfos[r].HotelCode == pHotelCode && pRoomInfos[r].RoomCode == roomCode)
                                {
                                    newRes.ProductTypeID = pRoomInfos[r].ProductTypeID;
                                }
                            }
                            // Convert.ToInt16 and ParseExact throw on the empty string that
                            // GetNodeNotNull returns for a missing attribute, so a room without an
                            // adult count or dates drops the whole booking through the catch
                            // below.
                            newRes.Adults = Convert.ToInt16(GetNodeNotNull(listXmlDocument.SelectSingleNode("RoomStay/GuestCount/@adult")));

                            newRes.DateArrival = DateTime.ParseExact(GetNodeNotNull(listXmlDocument.SelectSingleNode("RoomStay/StayDate/@arrival")), "yyyy-MM-dd", null);
                            newRes.DateDeparture = DateTime.ParseExact(GetNodeNotNull(listXmlDocument.SelectSingleNode("RoomStay/StayDate/@departure")), "yyyy-MM-dd", null);
                            // Counts whole days between the dates; dates three days apart give 3
                            // nights and read PerDayRate entries 0 to 2, while a departure that is
                            // not after the arrival gives no rate lines.
                            int numNights = (newRes.DateDeparture - newRes.DateArrival).Days;

                            XmlNodeList perDayRates = listXmlDocument.SelectNodes("RoomStay/PerDayRates/PerDayRate");
                            SdhRate.RateValues[] rateValues = null;
                            try
                            {
                                // Rate lookups are optional: a failure is only logged and leaves
                                // rateValues null, and a RateNameID that is not positive skips the
                                // extras lookup.
                                if (!string.IsNullOrEmpty(ratePlanID))
                                {
                                    newRes.RateNameID = SdhRate.getRateNameID(pVenue.VenueID, ratePlanID, newRes.ProductTypeID, SdlDB.ChannelID.Expedia);
                                }
                                if (newRes.RateNameID > 0)
                                {
                                    // Extras are fetched for the current date, not for the stay
                                    // dates.
                                    rateValues = SdhRate.getPackageExtras(pVenue.VenueID, newRes.RateNameID, DateTime.Now);
                                }
                            }
                            catch (Exception err)
                            {
                                SdlDB.APIWriteLog(pVenue.VenueID, err, SdlDB.LogType.InternationalAPI);
                            }

                            // If there are fewer PerDayRate elements than nights, reading
                            // perDayRates[x] fails and the catch below discards the booking.
                            for (int x = 0; x < numNights; x++)
                            {
                                rateInfo rate = new rateInfo();
                                // Each night's baseRate is stored as AmountAfterTax, and the rate
                                // is then passed by ref, together with the reservation, to
                                // getExtraProductAmounts.
                                rate.EffectiveDate = DateTime.ParseExact(GetNodeNotNull(perDayRates[x].SelectSingleNode("@stayDate")), "yyyy-MM-dd", null);
                                rate.AmountAfterTax = Convert.ToDecimal(GetNodeNotNull(perDayRates[x].SelectSingleNode("@baseRate")));

                                SdhRate.getExtraProductAmounts(rateValues, ref newRes, ref rate);

                                newRes.RateDetails.Add(rate);

                                // PricePerDayUnit is taken from the first night with a positive
                                // amount, using AmountBeforeTax when AmountAfterTax is zero;
                                // nights of 0, 100 and 120 give 100.
                                if (newRes.PricePerDayUnit <= 0)
                                {
                                    newRes.PricePerDayUnit = rate.AmountAfterTax == 0 ? rate.AmountBeforeTax : rate.AmountAfterTax;
                                }
                            }

                            try
                            {
                                // A missing Total attribute counts as 0; a value that does not
                                // convert is logged, and AccommodationTotal and DepositTotal are
                                // left unset.
                                newRes.AccommodationTotal = Convert.ToDecimal(listXmlDocument.SelectSingleNode("RoomStay/Total/@amountAfterTaxes") == null ? "0" : listXmlDocument.SelectSingleNode("RoomStay/Total/@amountAfterTaxes").Value ?? "0");
                                newRes.DepositTotal = 0;
                            }
                            catch (Exception err)
                            {
                                SdlDB.APIWriteLog(pVenue.VenueID, err, SdlDB.LogType.InternationalAPI);
                            }

                            newRes.Remarks = "";
                            try
                            {
                                // Special requests belong to the booking, so every room of the
                                // booking gets the same lines, one line per request.
                                foreach (XmlNode node in xmlDocument.SelectNodes("Booking/SpecialRequest"))
                                {
                                    if (node != null && !string.IsNullOrEmpty(node.InnerText))
                                    {
                                        newRes.Remarks += node.InnerText + "\n";
                                    }
                                }
                                string accNum = GetNodeNotNull(listXmlDocument.SelectSingleNode("RoomStay/PaymentCard/@cardNumber"));
                                string accName = GetNodeNotNull(listXmlDocument.SelectSingleNode("RoomStay/PaymentCard/CardHolder/@name"));
                                // Card details are added to Remarks only when the holder is the
                                // virtual card name and the card number is not empty; other cards
                                // add nothing.
                                if (!string.IsNullOrEmpty(accNum) && !string.IsNullOrEmpty(accName) && accName == "Expedia VirtualCard")
                                {
                                    newRes.Remarks += "Virtual Card Details:\n";
                                    accNum = GetNodeNotNull(listXmlDocument.SelectSingleNode("RoomStay/PaymentCard/@cardCode"));
                                    if (accNum != "")
                                    {
                                        // getCardType maps the two-letter code, and any unlisted
                                        // code prints as Unknown.
                                        newRes.Remarks += "Card Type - " + getCardType(accNum) + "\n";
                                    }
                                    accNum = GetNodeNotNull(listXmlDocument.SelectSingleNode("RoomStay/PaymentCard/@cardNumber"));
                                    if (accNum != "")
                                    {
                                        newRes.Remarks += "Card Number - " + accNum + "\n";
                                    }
                                    accNum = GetNodeNotNull(listXmlDocument.SelectSingleNode("RoomStay/PaymentCard/@expireDate"));
                                    if (accNum != "")
                                    {
                                        newRes.Remarks += "Expire Date - " + accNum + "\n";
                                    }
                                    newRes.Remarks += "Card Holder Details:\n";
                                    newRes.Remarks += "Name - " + accName + "\n";
                                    accNum = GetNodeNotNull(listXmlDocument.SelectSingleNode("RoomStay/PaymentCard/CardHolder/@address"));
                                    if (accNum != "")
                                    {
                                        newRes.Remarks += "Address - " + accNum + "\n";
                                    }
                                    accNum = GetNodeNotNull(listXmlDocument.SelectSingleNode("RoomStay/PaymentCard/CardHolder/@city"));
                                    if (accNum != "")
                                    {
                                        newRes.Remarks += "City - " + accNum + "\n";
                                    }
                                    accNum = GetNodeNotNull(listXmlDocument.SelectSingleNode("RoomStay/PaymentCard/CardHolder/@stateProv"));
                                    if (accNum != "")
                                    {
                                        newRes.Remarks += "StateProv - " + accNum + "\n";
                                    }
                                    accNum = GetNodeNotNull(listXmlDocument.SelectSingleNode("RoomStay/PaymentCard/CardHolder/@country"));
                                    // Country is written even when it is empty, unlike the other
                                    // card fields.
                                    newRes.Remarks += "Country - " + accNum + "\n";
                                    accNum = GetNodeNotNull(listXmlDocument.SelectSingleNode("RoomStay/PaymentCard/CardHolder/@postalCode"));
                                    if (accNum != "")
                                    {
                                        newRes.Remarks += "PostalCode - " + accNum + "\n";
                                    }
                                }
                            }
                            catch (Exception err)
                            {
                                SdlDB.APIWriteLog(pVenue.VenueID, err, SdlDB.LogType.InternationalAPI);
                            }

                            // The guest name and phone come from the booking, so every room of a
                            // booking gets the same contact.
                            if (xmlDocument.SelectNodes("Booking/PrimaryGuest/Name/@givenName") != null)
                            {
                                newRes.Contacts[0].FirstName = GetNodeNotNull(xmlDocument.SelectSingleNode("Booking/PrimaryGuest/Name/@givenName"));
                            }
                            newRes.Contacts[0].LastName = "Unspecified";
                            if (xmlDocument.SelectNodes("Booking/PrimaryGuest/Name/@surname") != null)
                            {
                                newRes.Contacts[0].LastName = GetNodeNotNull(xmlDocument.SelectSingleNode("Booking/PrimaryGuest/Name/@surname"));
                            }
                            // SetLastName receives both name parts and decides the final LastName.
                            newRes.Contacts[0].LastName = SdlReservation.SetLastName(newRes.Contacts[0].FirstName, newRes.Contacts[0].LastName);
                            newRes.Contacts[0].Cell = "";
                            // The phone parts are joined with no separator: country 1, area 555
                            // and number 0100 give 15550100.
                            if (xmlDocument.SelectNodes("Booking/PrimaryGuest/Phone/@countryCode") != null)
                            {
                                newRes.Contacts[0].Cell += GetNodeNotNull(xmlDocument.SelectSingleNode("Booking/PrimaryGuest/Phone/@countryCode"));
                            }

                            if (xmlDocument.SelectNodes("Booking/PrimaryGuest/Phone/@cityAreaCode") != null)
                            {
                                newRes.Contacts[0].Cell += GetNodeNotNull(xmlDocument.SelectSingleNode("Booking/PrimaryGuest/Phone/@cityAreaCode"));
                            }
                            if (xmlDocument.SelectNodes("Booking/PrimaryGuest/Phone/@number") != null)
                            {
                                newRes.Contacts[0].Cell += GetNodeNotNull(xmlDocument.SelectSingleNode("Booking/PrimaryGuest/Phone/@number"));
                            }

                            // The email is the element's text; Email is left unset when the
                            // element is missing.
                            XmlNode emailnode = xmlDocument.SelectSingleNode("Booking/PrimaryGuest/Email");
                            if (emailnode != null)
                            {
                                newRes.Contacts[0].Email = emailnode.InnerText ?? "";
                            }

                            newRes.InternationalGroundHandler = "Expedia";
                            // Falls back to the ground handler name when nothing has set
                            // BookedByName.
                            if (string.IsNullOrEmpty(newRes.BookedByName))
                            {
                                newRes.BookedByName = newRes.InternationalGroundHandler;
                            }
                            newRes.VenueID = pVenue.VenueID;
                            // checkResInfo reports any room that fails its checks, and that room
                            // is left out of the result.
                            if (checkResInfo(newRes, pVenue, roomCode, pHotelCode))
                            {
                                newResArray.Add(newRes);
                            }
                        }
                    }
                    catch (Exception er)
                    {
                        // For example, with two entries added before this booking and one room
                        // added before the failure, firstResIndex 2 and Count 3 remove one entry.
                        newResArray.RemoveRange(firstResIndex, newResArray.Count - firstResIndex);// Take none of the rooms of a booking that could not be read
                        SdlDB.WriteLog(er, pVenue.VenueID, SdlDB.LogType.InternationalAPI);
                    }
                }
            }
            catch (Exception er)
            {
                // Reached when the fragment scan or a card check throws; bookings already queued
                // are then not processed.
                SdlDB.WriteLog(er, pVenue.VenueID, SdlDB.LogType.InternationalAPI);
            }
            finally
            {
                // Logs the card-trimmed copy whether or not parsing succeeded.
                SdlDB.WriteLog(sanitizedResponseText, pVenue.VenueID, SdlDB.LogType.InternationalAPI);
            }
            // True when any entry was added, including placeholders and cancellations.
            return newResArray != null && newResArray.Count > 0;
        }

        /// <summary>
        /// Turns the card code into a display name for Remarks; any code not listed gives Unknown.
        /// </summary>
        private static string getCardType(string pType)
        {
            string cardType = "Unknown";

            switch (pType)
            {
                case "VI":
                    cardType = "Visa";
                    break;
                case "MC":
                    cardType = "MasterCard";
                    break;
                case "AX":
                    cardType = "American Express";
                    break;
                case "DS":
                    cardType = "Discover Card";
                    break;
                case "CA":
                    cardType = "MasterCard";
                    break;
                case "JC":
                    cardType = "Japan Credit Bureau";
                    break;
                case "DN":
                    cardType = "Diners Club";
                    break;
            }
            return cardType;
        }

        /// <summary>
        /// Sends the local reservation id to the service as the confirmation number for one
        /// booking. The response and any failure are only logged inside doWebRequest, so the caller
        /// gets no result.
        /// </summary>
        public static void notifyExpedia(APIVenue pVenue, string pWebResNum, BookingType pType, int pReservationID, string pHotelCode)
        {
            // Joins the local clock's date and time with a T and appends Z, giving the form
            // yyyy-MM-ddTHH:mm:ssZ.
            string syncTime = DateTime.Now.Date.ToString("yyyy-MM-dd") + "T" + DateTime.Now.ToString("HH:mm:ss") + "Z";
            var strBuilder = new StringBuilder();
            strBuilder.Append("<BookingConfirmNumbers>");
            // pType is sent by its enum name, for example Book or Cancel.
            strBuilder.Append("<BookingConfirmNumber bookingID=\"" + pWebResNum + "\" bookingType=\"" + pType.ToString() + "\" confirmNumber=\"" + pReservationID.ToString() + "\" confirmTime=\"" + syncTime + "\"/>");
            strBuilder.Append("</BookingConfirmNumbers>");
            doWebRequest(pVenue, strBuilder.ToString(), RequestType.BookingConfirmation, pHotelCode);
        }

        /// <summary>
        /// Runs every check before deciding, so one mail lists all the reasons. Returns false when
        /// any check fails and true otherwise, including when a check itself throws; that exception
        /// is only logged.
        /// </summary>
        private static bool checkResInfo(SdlReservation pRes, APIVenue pVenue, string pExpediaRoomCode, string pHotelCode)
        {
            try
            {
                string errCheck = "";
                bool hasProblem = false;
                if (pRes.VenueID <= 0)
                {
                    hasProblem = true;
                    errCheck += "\nNo LO # specified.";
                }
                if (string.IsNullOrEmpty(pExpediaRoomCode))
                {
                    hasProblem = true;
                    errCheck += "\nNo room code specified.";
                }
                else if (pRes.ProductTypeID <= 0)
                {
                    // The product type is checked only when a room code was given, so an empty
                    // code reports a single reason instead of two.
                    hasProblem = true;
                    errCheck += "\nRoom code does not match any in the Lordalia System - " + pExpediaRoomCode;
                }
                if (string.IsNullOrEmpty(pRes.WebResNumber))
                {
                    hasProblem = true;
                    errCheck += "\nNo reference specified.";
                }
                if (pRes.Contacts == null || pRes.Contacts.Length == 0)
                {
                    hasProblem = true;
                    errCheck += "\nNo Guest Details specified.";
                }
                else if (string.IsNullOrEmpty(pRes.Contacts[0].LastName))
                {
                    hasProblem = true;
                    errCheck += "\nGuest LastName not specified.";
                }
                if (pRes.Adults <= 0)
                {
                    hasProblem = true;
                    errCheck += "\nNo Adults specified.";
                }
                if (hasProblem)
                {
                    // Mail goes out only when the reference is empty or IsUndownloadable returns
                    // false for it, and AddToUndownloadables is called before the mail is sent.
                    if (string.IsNullOrEmpty(pRes.WebResNumber) || !SdlReservation.IsUndownloadable(pRes.WebResNumber))
                    {
                        string body = "\n\nLO # : " + pRes.VenueID.ToString();
                        body += "\nHotel Code : " + pHotelCode;
                        body += "\nDate : " + System.DateTime.Now.ToString();
                        body += "\nArrival : " + pRes.DateArrival.ToShortDateString();
                        body += "\nDeparture : " + pRes.DateDeparture.ToShortDateString();
                        body += "\nWeb Ref # : " + pRes.WebResNumber;
                        body += "\nRoom Code : " + pExpediaRoomCode;
                        body += "\nProductTypeID : " + pRes.ProductTypeID.ToString();
                        // The guest line shows None when there is no contact to name.
                        body += "\nGuest : " + (pRes.Contacts == null || pRes.Contacts.Length == 0 ? "None" : pRes.Contacts[0].getDisplayName());
                        body += "\n\nThe reason for this was :" + errCheck;
                        body += "\n\nNOTE: you must record the reservation manually if it proves a valid reservation as Lordalia has marked this reservation as processed.";
                        pRes.AddToUndownloadables(pHotelCode, pExpediaRoomCode);
                        sendUndownloadable(pVenue, pRes.WebResNumber, body, pHotelCode);
                    }
                    return false;
                }
            }
            catch (Exception er)
            {
                SdlDB.APIWriteLog(pVenue.VenueID, er, SdlDB.LogType.InternationalAPI);
            }
            return true;
        }

        /// <summary>
        /// Sends a plain-text alert to the configured API address, with copies to the venue admin
        /// and a fixed support address. Every failure is logged rather than thrown, so callers
        /// carry on whether or not the mail was sent.
        /// </summary>
        private static void sendUndownloadable(APIVenue pVenue, string pWebResNumber, string pBody, string pHotelCode)
        {
            try
            {
                StringBuilder strBdr = new StringBuilder();
                strBdr.Append("Lordalia was unable to download a reservation to your system received from Expedia");
                strBdr.Append("\n\nPlease contact Expedia urgently and supply the following information :");
                strBdr.Append("\n\nName : " + pVenue.Name);
                strBdr.Append("\nLO # : " + pVenue.VenueID.ToString());
                strBdr.Append("\nHotel Code : " + pHotelCode);
                strBdr.Append("\nWeb Ref # : " + pWebResNumber);
                strBdr.Append(pBody);
                // Converts the line endings to CRLF for mail; this runs after pBody is appended,
                // so its lines are converted as well.
                strBdr.Replace("\n", "\r\n");

                // MailAddress throws on a malformed address; that lands in the outer catch and no
                // mail is sent.
                MailAddress to = new MailAddress(SdlDB.APIEmail);
                MailMessage message = new MailMessage(new MailAddress("support@helpdesk.example"), to);
                // A bad admin address is logged and skipped, so the mail still reaches the other
                // recipients.
                try
                {
                    if (!string.IsNullOrEmpty(pVenue.AdminEmail))
                    {
                        message.CC.Add(pVenue.AdminEmail);
                    }
                }
                catch (Exception err)
                {
                    SdlDB.APIWriteLog(pVenue.VenueID, err, SdlDB.LogType.InternationalAPI);
                }

                message.CC.Add("hothelp@expedia.com");
                message.Subject = "URGENT ATTENTION: Could not retrieve a real-time reservation";
                message.Body = strBdr.ToString();
                message.BodyEncoding = Encoding.UTF8;
                message.IsBodyHtml = false;

                // The SMTP host and credentials come from SdlDB settings.
                SmtpClient client = new SmtpClient();
                client.Host = SdlDB.APIHost;
                client.Credentials = new NetworkCredential(SdlDB.APIUser, SdlDB.APIPass);
                client.Send(message);
            }
            catch (Exception err)
            {
                SdlDB.APIWriteLog(pVenue.VenueID, err, SdlDB.LogType.InternationalAPI);
            }
        }

        /// <summary>
        /// Turns a missing node or an empty value into an empty string, so callers test against
        /// empty rather than null; conversions such as Convert.ToInt16 still throw on that empty
        /// string.
        /// </summary>
        private static string GetNodeNotNull(XmlNode node)
        {
            if (node == null || string.IsNullOrEmpty(node.Value))
            {
                return "";
            }
            return node.Value;
        }

        /// <summary>
        /// Parses a standalone fragment after escaping its ampersands and returns the node's value
        /// or an empty string; LoadXml throws XmlException on malformed input, and the caller must
        /// handle it.
        /// </summary>
        private static string getSingleNode(string pXML, string pPath)
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(pXML.Replace("&", "&amp;"));
            XmlNode node = xmlDocument.SelectSingleNode(pPath);
            if (node == null || string.IsNullOrEmpty(node.Value))
            {
                return string.Empty;
            }
            return node.Value;
        }

        #endregion
    }
}
