/*
 * Connects the booking engine to the Infinite hotel supplier. It builds SOAP requests as strings,
 * posts them through GetSupplierRS and maps the XML replies onto the engine's shared search, room,
 * rate, booking and cancel types. Search saves the availability reply in Audit under the trace id,
 * and Search_Filter and Price parse that saved copy instead of calling the supplier again.
 * CheckRates saves the prebooking reply and updates the room list that Price cached, and Book
 * reads the saved prebooking reply to get the offer code, so CheckRates must run before Book for
 * the same trace id. Credentials, trace id, the current search request and the conversion rate are
 * instance fields that each public call overwrites, so one call's values stay on the instance for
 * the next call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Xml;
using Core;
using HotelBookingEngine;
using System.Globalization;
using System.Web;
using System.Configuration;
using System.Data;
using System.Security;

namespace HotelSources
{
    /// <summary>
    /// Each public entry point first loads the agent's credentials into the instance and sets the
    /// trace id. The trace id then keys every Audit save and lookup that call makes.
    /// </summary>
    public class Infinite : IHotel
    {
        /// <summary>
        /// Filled by getCredentials and written unescaped into the identification element of every
        /// request this class builds.
        /// </summary>
        public string clientCode = string.Empty;
        /// <summary>
        /// Filled by getCredentials alongside clientCode; HidePassword masks exactly this value, so
        /// it must still hold the password used to build a request when that request is logged.
        /// </summary>
        public string _password = string.Empty;
        /// <summary>
        /// Shared by all instances; GetSupplierRS posts every operation (availability, prebooking,
        /// booking, details, cancellation) to this one address.
        /// </summary>
        public static string HotelActionURL = "https://api.infinitehotel.com/gekko-front/ws/v2_4/AvailabilityService?wsdl";
        /// <summary>
        /// Set by Search and Price and read by GetSearchRQ, GetSearchRS and GetRoomRS; GetSearchRS
        /// and GetRoomRS also replace its dsHotelData with static hotel rows they load.
        /// </summary>
        private HotelSearchRQ _searchRequest;
        private Random rnd = new Random();
        /// <summary>
        /// Forms the Audit keys, e.g. "Infinite/Search/RS_" + traceid, so the search, price, rate
        /// check and booking for one trace find each other's saved XML.
        /// </summary>
        private string traceid = string.Empty;
        /// <summary>
        /// Multiplier from an offer's currency to the requested currency; each offer parsed
        /// overwrites it, so after a loop it holds the rate of the last offer seen.
        /// </summary>
        private decimal ConversionRate = 1;
        /// <summary>
        /// GetSearchRS groups the first table of this set by HotelCode when the set has any tables.
        /// </summary>
        private DataSet TempHotelList = new DataSet();

        public Infinite()
        {
        }

        /// <summary>
        /// Appends this supplier's hotels to response.HotelStays and fills response.Filter with the
        /// meals and ratings seen; failures are written to Audit, and nothing is thrown to the
        /// caller.
        /// </summary>
        public void Search(HotelSearchRQ pSearchRequest, ref HotelSearchRS response)
        {
            try
            {
                // With no credentials for this supplier, only an audit entry is written and
                // response is left untouched.
                if (getCredentials(pSearchRequest.AgentSupplierMapping))
                {
                    _searchRequest = pSearchRequest;
                    traceid = _searchRequest.TraceId;
                    int SupplierCount = 0;
                    int ParseCount = 0;
                    // A live call happens when no meal filter is set and no reply is cached for
                    // this trace, or whenever a specific hotel is asked for; otherwise the cached
                    // reply is parsed again with the meal filter, e.g. MealType "BB" after an
                    // earlier unfiltered search goes to Search_Filter.
                    if ((string.IsNullOrEmpty(_searchRequest.Request.MealType) && !Audit.IsExist("Infinite/Search/RS_" + traceid)) || _searchRequest.Request.HotelRef != null)
                    {
                        string pSearchQuery = string.Empty;
                        string searchRS = string.Empty;

                        try
                        {
                            // A comma in the city code selects the multi-city path; "A,B" becomes
                            // two requests, one per code.
                            if (pSearchRequest.Request.HotelCity.InfiniteCode.Contains(","))
                            {
                                string ResponseXml = string.Empty;
                                string RequestXml = string.Empty;
                                // Shares the caller's Filter object, so meals and ratings found in
                                // every city accumulate straight into response.Filter.
                                HotelSearchRS response_multi = new HotelSearchRS();
                                response_multi.HotelStays = new List<HotelStay>();
                                response_multi.Filter = response.Filter;
                                // Each comma-separated city code gets its own availability
                                // request, run in parallel. Results collect in response_multi and
                                // are appended to the caller's list only once all cities finish.
                                // Each city reads its own response; one city at a time parses it
                                // into the shared results, strings and counters.
                                object parsing = new object();
                                // Each code from the split replaces the full comma list in the
                                // request's city element; GetSearchRQ only reads shared state, so
                                // it runs outside the lock.
                                System.Threading.Tasks.Parallel.ForEach(pSearchRequest.Request.HotelCity.InfiniteCode.Split(new[] { ',' }), (CityCode) =>
                                {
                                    string pSearchQuery_multi = GetSearchRQ(CityCode);
                                    string searchRS_multi = string.Empty;
                                    // A false result means a transport error or a reply with an
                                    // errors element; that city is logged on its own and the other
                                    // cities carry on.
                                    if (GetSupplierRS(pSearchQuery_multi, "HotelAvailability", ref searchRS_multi))
                                    {
                                        lock (parsing)
                                        {
                                            // Requests and replies are appended in the order
                                            // cities finish, not the order of the codes.
                                            RequestXml += pSearchQuery_multi;
                                            ResponseXml += searchRS_multi;

                                            // The per-city reply is raw, so GetSearchRS wraps it
                                            // in HotelResults before deserializing.
                                            GetSearchRS(searchRS_multi, ref response_multi, ref SupplierCount, ref ParseCount);
                                        }
                                    }
                                    else
                                    {
                                        // Per-city failure keys put the city code before the trace
                                        // id, e.g. "Infinite/Search/RQ_" + "A" + traceid, so they
                                        // never replace the combined files.
                                        Audit.SaveXml("Infinite/Search/RQ_" + CityCode + traceid, HidePassword(pSearchQuery_multi));
                                        Audit.SaveXml("Infinite/Search/RS_" + CityCode + traceid, searchRS_multi);
                                        Audit.Add(traceid, EventType.Search.ToString(), "supplier interation failed", string.Empty, HotelSource.Infinite.ToString(), false, HidePassword(pSearchQuery_multi), searchRS_multi, 0, 0);
                                    }
                                });

                                // When no city yields a hotel, nothing is cached under the plain
                                // RS key, so a later unfiltered Search for this trace calls the
                                // supplier again.
                                if (response_multi != null && response_multi.HotelStays != null && response_multi.HotelStays.Count > 0)
                                {
                                    // The saved reply holds every city's envelope under one
                                    // HotelResults root, the shape Search_Filter and Price
                                    // deserialize back into HotelResults with several Envelope
                                    // entries.
                                    Audit.SaveXml("Infinite/Search/RQ_" + traceid, "<HotelRequests>" + HidePassword(RequestXml) + "</HotelRequests>");
                                    Audit.SaveXml("Infinite/Search/RS_" + traceid, "<HotelResults>" + ResponseXml + "</HotelResults>");
                                    // Concat keeps any stays already in the caller's list and adds
                                    // this supplier's after them.
                                    response.HotelStays = response.HotelStays.Concat(response_multi.HotelStays.ToList()).ToList();
                                    Audit.Add(traceid, EventType.Search.ToString(), "successfull supplier interation", string.Empty, HotelSource.Infinite.ToString(), true, "<HotelRequests>" + HidePassword(RequestXml) + "</HotelRequests>", "<HotelResults>" + ResponseXml + "</HotelResults>", SupplierCount, ParseCount);
                                }
                            }
                            else
                            {
                                // The single-city path only builds and logs the request here; the
                                // supplier call follows the try block below.
                                pSearchQuery = GetSearchRQ();
                                Audit.SaveXml("Infinite/Search/RQ_" + traceid, HidePassword(pSearchQuery));
                            }
                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid, EventType.Search.ToString(), "error while generating search request: Exception- " + ex.Message, ex.ToString(), HotelSource.Infinite.ToString(), false, string.Empty, string.Empty, 0, 0);
                        }
                        // The comma check is repeated so the multi-city path, already finished
                        // above, never sends a request here.
                        if (!pSearchRequest.Request.HotelCity.InfiniteCode.Contains(",") && GetSupplierRS(pSearchQuery, "HotelAvailability", ref searchRS))
                        {
                            try
                            {
                                // The cache holds the reply already wrapped while GetSearchRS gets
                                // the raw text; both shapes parse to the same result.
                                Audit.SaveXml("Infinite/Search/RS_" + traceid, "<HotelResults>" + searchRS + "</HotelResults>");
                                GetSearchRS(searchRS, ref response, ref SupplierCount, ref ParseCount);
                                Audit.Add(traceid, EventType.Search.ToString(), "successfull supplier interation", string.Empty, HotelSource.Infinite.ToString(), true, HidePassword(pSearchQuery), searchRS, SupplierCount, ParseCount);
                            }
                            catch (Exception ex)
                            {
                                Audit.Add(traceid, EventType.Search.ToString(), "exception while parsing response: Exception- " + ex.Message, ex.ToString(), HotelSource.Infinite.ToString(), false, HidePassword(pSearchQuery), string.Empty, 0, 0);
                            }
                        }
                        else
                        {
                            // Multi-city failures were logged per city inside the loop, so only
                            // the single-city path logs here.
                            if (!pSearchRequest.Request.HotelCity.InfiniteCode.Contains(","))
                            {
                                Audit.SaveXml("Infinite/Search/RS_" + traceid, searchRS);
                                Audit.Add(traceid, EventType.Search.ToString(), "supplier interation failed", string.Empty, HotelSource.Infinite.ToString(), false, HidePassword(pSearchQuery), searchRS, 0, 0);
                            }
                        }
                    }
                    else
                        Search_Filter(ref response);
                }
                else
                    Audit.Add(traceid, EventType.Search.ToString(), "Credentials Not Found", string.Empty, HotelSource.Infinite.ToString(), false, string.Empty, string.Empty, 0, 0);
            }
            catch (Exception ex)
            {
                Audit.Add(traceid, EventType.Search.ToString(), ex.Message, ex.ToString(), HotelSource.Infinite.ToString(), false, string.Empty, string.Empty, 0, 0);
            }
        }

        /// <summary>
        /// Parses the reply that Search cached under the current traceid again, reading
        /// _searchRequest's meal filter; it relies on Search having set both fields just before.
        /// The counts it computes are local and are not audited.
        /// </summary>
        public void Search_Filter(ref HotelSearchRS response)
        {
            try
            {
                string searchRS = string.Empty;
                try
                {
                    int SupplierCount = 0;
                    int ParseCount = 0;
                    searchRS = Audit.FetchHotelXml("Infinite/Search/RS_" + traceid);
                    GetSearchRS(searchRS, ref response, ref SupplierCount, ref ParseCount);
                }
                catch (Exception ex)
                {
                    Audit.Add(traceid, EventType.Search.ToString(), "exception while applying mealtype filter: Exception- " + ex.Message, ex.ToString(), HotelSource.Infinite.ToString(), false, Common.Serialize(_searchRequest), string.Empty, 0, 0);
                }
            }
            catch (Exception ex)
            {
                Audit.Add(traceid, EventType.Search.ToString(), ex.Message, ex.ToString(), HotelSource.Infinite.ToString(), false, string.Empty, string.Empty, 0, 0);
            }
        }

        /// <summary>
        /// Returns a serialized HotelRoomRS with the offers of one hotel, or serialized error text;
        /// HotelId is split on '|' as GT hotel id, supplier hotel code and an optional meal list.
        /// </summary>
        public string Price(HotelSearchRQ pSearchRequest, string HotelId)
        {
            string pPriceRS = string.Empty;
            if (getCredentials(pSearchRequest.AgentSupplierMapping))
            {
                string pSearchQuery = string.Empty;
                string pSearchRS = string.Empty;
                _searchRequest = pSearchRequest;
                traceid = _searchRequest.TraceId;

                try
                {
                    // A reply cached by Search is reused; a new request is built only when nothing
                    // is cached for this trace.
                    pSearchRS = Audit.FetchHotelXml("Infinite/Search/RS_" + traceid);
                    if (pSearchRS == string.Empty)
                    {
                        pSearchQuery = GetSearchRQ();
                    }
                }
                catch (Exception ex)
                {
                    Audit.Add(traceid, EventType.PriceRoom.ToString(), "error while generating search request: Exception- " + ex.Message, ex.ToString(), HotelSource.Infinite.ToString(), false, string.Empty, string.Empty, 0, 0);
                }
                // When a cached reply exists the || short-circuits and no supplier call is made.
                if (pSearchRS != string.Empty || GetSupplierRS(pSearchQuery, "HotelAvailability", ref pSearchRS))
                {
                    try
                    {
                        // pSearchQuery is non-empty only after a fresh call, and only then is the
                        // raw reply wrapped and cached; GetRoomRS deserializes HotelResults
                        // directly and does not add the root itself.
                        if (!string.IsNullOrEmpty(pSearchQuery))
                        {
                            pSearchRS = "<" + "HotelResults" + ">" + pSearchRS + "</" + "HotelResults" + ">";
                            Audit.SaveXml("Infinite/Search/RS_" + traceid, pSearchRS);
                        }
                        pPriceRS = GetRoomRS(pSearchRS, HotelId);
                        // CheckRatesRS later reads this key, finds the room by RoomTypeCode and
                        // replaces its price and cancel policies.
                        Audit.SaveXml("Rooms/ParseRS_" + traceid + "_" + HotelSource.Infinite.ToString(), pPriceRS);
                    }
                    catch (Exception ex)
                    {
                        Audit.Add(traceid, EventType.PriceRoom.ToString(), "exception while parsing response: Exception- " + ex.Message, ex.ToString(), HotelSource.Infinite.ToString(), false, HidePassword(pSearchQuery), string.Empty, 0, 0);
                    }
                }
                else
                    Audit.Add(traceid, EventType.PriceRoom.ToString(), "exception while supplier interation", string.Empty, HotelSource.Infinite.ToString(), false, HidePassword(pSearchQuery), pSearchRS, 0, 0);
            }
            else
                Audit.Add(traceid, EventType.PriceRoom.ToString(), "Credentials Not Found", string.Empty, HotelSource.Infinite.ToString(), false, string.Empty, string.Empty, 0, 0);
            return pPriceRS;
        }

        /// <summary>
        /// Builds the hotelAvailability SOAP body from _searchRequest; an empty CityCode sends the
        /// request's full city code, otherwise only the given code. Dates go out as yyyy-MM-dd, and
        /// the city element carries a fixed range of 5.
        /// </summary>
        private string GetSearchRQ(string CityCode = "")
        {
            Request request = _searchRequest.Request;
            StringBuilder strXmlReq = new StringBuilder();
            strXmlReq.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:v2=\"http://webservice.gekko-holding.com/v2_4\">");
            strXmlReq.Append("<soapenv:Header/>");
            strXmlReq.Append("<soapenv:Body>");
            strXmlReq.Append("<v2:hotelAvailability>");
            strXmlReq.Append("<language>EN</language>");
            // clientCode and _password are inserted unescaped; HidePassword matches this exact
            // password="..." text when masking logs.
            strXmlReq.Append("<identification clientId=\"" + clientCode + "\" password=\"" + _password + "\" customerKey=\"\"/>");
            strXmlReq.Append("<availCriteria>");
            strXmlReq.Append("<checkIn>" + request.StayDateRange.Start.ToString("yyyy-MM-dd") + "</checkIn>");
            strXmlReq.Append("<checkOut>" + request.StayDateRange.End.ToString("yyyy-MM-dd") + "</checkOut>");
            strXmlReq.Append("<destinationCriteria>");
            strXmlReq.Append("<v2:city code=\"" + XmlEscape(string.IsNullOrEmpty(CityCode) ? _searchRequest.Request.HotelCity.InfiniteCode : CityCode) + "\" standard=\"locode\" range=\"" + 5 + "\"/>");
            strXmlReq.Append("</destinationCriteria>");
            strXmlReq.Append("<roomCriterias>");
            // One roomPlan per requested room, in the request's order.
            foreach (var x in request.Rooms)
            {
                // PaxCode "10" marks adults and "8" children; First throws when a room has no
                // adult entry, and the exception reaches the caller's request-building catch.
                var adult = x.GuestCounts.Where(a => a.PaxCode == "10").First();
                var child = x.GuestCounts.Where(c => c.PaxCode == "8").FirstOrDefault();
                strXmlReq.Append("<roomPlan adultsCount=\"" + adult.Count + "\">");
                if (child != null)
                {
                    strXmlReq.Append("<children>");
                    // Age is a comma list, e.g. "5,9" gives two child elements with ages 5 and 9;
                    // a room with no child entry gets no children element.
                    for (int i = 0; i < child.Age.Split(',').Count(); i++)
                    {
                        strXmlReq.Append("<child age=\"" + XmlEscape(child.Age.Split(',')[i]) + "\"/>");
                    }
                    strXmlReq.Append("</children>");
                }
                strXmlReq.Append("</roomPlan>");
            }
            strXmlReq.Append("</roomCriterias>");
            strXmlReq.Append("<sortBy>price</sortBy>");
            strXmlReq.Append("<allowOnRequest>false</allowOnRequest>");
            strXmlReq.Append("</availCriteria>");
            strXmlReq.Append("</v2:hotelAvailability>");
            strXmlReq.Append("</soapenv:Body>");
            strXmlReq.Append("</soapenv:Envelope>");
            return strXmlReq.ToString();
        }

        /// <summary>
        /// Turns an availability document into HotelStay entries appended to response.
        /// SupplierCount grows by the number of hotels returned and ParseCount by those kept. Any
        /// exception is logged here and not rethrown, so stays added before a failure remain in the
        /// response.
        /// </summary>
        private void GetSearchRS(string searchRS, ref HotelSearchRS response, ref int SupplierCount, ref int ParseCount)
        {
            try
            {
                // Static hotel rows for the city are loaded once and kept on the request, so later
                // parses, including the locked multi-city ones, reuse them.
                if (_searchRequest.dsHotelData == null)
                {

                    HotelStaticData htlStcData = new HotelStaticData()
                    {
                        GTCityId = _searchRequest.Request.HotelCity.GTCityId
                    };
                    _searchRequest.dsHotelData = htlStcData.GetHotelDetailCityWise();
                }

                // Maps each supplier hotel code to its static data row for GetCommonHotelInfo_V1.
                var htlGTByCode = new Dictionary<string, DataRow>();

                var tbl = _searchRequest.dsHotelData.Tables[0];
                string supplierCol = "Infinite";

                // A row's Infinite column may list several codes, e.g. "H1, H2" maps both "H1" and
                // "H2" to that row; when two rows list the same code, the first row read keeps it.
                foreach (DataRow r in tbl.Rows)
                {
                    string codes = r[supplierCol]?.ToString();
                    if (string.IsNullOrWhiteSpace(codes)) continue;

                    var codeList = codes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                        .Select(k => k.Trim())
                                        .ToList();

                    foreach (var code in codeList)
                    {
                        if (!htlGTByCode.ContainsKey(code))
                            htlGTByCode[code] = r;
                    }
                }

                // Keeps the first row for each HotelCode, keyed by that code.
                Dictionary<string, DataRow> dictHotels = null;
                if (TempHotelList?.Tables.Count > 0)
                {
                    dictHotels = TempHotelList.Tables[0].AsEnumerable()
                        .GroupBy(r => r.Field<string>("HotelCode"))
                        .ToDictionary(g => g.Key, g => g.First());
                }
                // Meal codes already in the filter, trimmed and matched without regard to case.
                var requestedMeals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrEmpty(response.Filter.Meals))
                {
                    foreach (var m in response.Filter.Meals.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        requestedMeals.Add(m.Trim());
                }
                // Stays null when the request has no meal filter.
                HashSet<string> allowedMeals = null;
                if (!string.IsNullOrEmpty(_searchRequest.Request.MealType))
                {
                    allowedMeals = new HashSet<string>(
                        _searchRequest.Request.MealType.ToUpper().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
                        StringComparer.OrdinalIgnoreCase
                    );
                }

                // A raw supplier envelope, as Search passes it, is wrapped in HotelResults here.
                // The cached copy that Search_Filter passes was saved already wrapped, so wrapping
                // it again would nest the root.
                if (!searchRS.StartsWith("<HotelResults>"))
                    searchRS = "<" + "HotelResults" + ">" + searchRS.Replace("\n\n", "") + "</" + "HotelResults" + ">";
                SerializeDeserialize<HotelResults> serialize = new SerializeDeserialize<HotelResults>();
                // The XML declaration is removed before deserializing.
                HotelResults hotelResults = serialize.DeserializeData(searchRS.Replace("<?xml version=\"1.0\"?>", ""));
                // One Envelope per supplier reply, so a multi-city cache holds several.
                foreach (var oEnvelope in hotelResults.Envelope)
                {
                    // Counts every hotel the supplier returned, including those dropped below.
                    SupplierCount = SupplierCount + oEnvelope.Body.hotelAvailabilityResponse.availResponse.Count();

                    foreach (availResponseHotelResponse x in oEnvelope.Body.hotelAvailabilityResponse.availResponse)
                    {

                        var oHotelStay = new HotelStay()
                        {
                            SourceId = (byte)HotelSource.Infinite,
                            BasicPropertyInfo = new BasicPropertyInfoType()
                            {
                                HotelCode = x.code,
                            }
                        };

                        // Fills name, pictures, rating and other static details by hotel code; the
                        // supplier's own name and rating below only fill fields this lookup left
                        // empty.
                        HotelProperty.GetCommonHotelInfo_V1(htlGTByCode, ref response, ref oHotelStay, supplierCol);
                        if (x.name != null && string.IsNullOrEmpty(oHotelStay.BasicPropertyInfo.HotelName))
                            oHotelStay.BasicPropertyInfo.HotelName = x.name;
                        if (x.rating.code != null && string.IsNullOrEmpty(oHotelStay.BasicPropertyInfo.StarRating))
                        {
                            // A rating code such as "STR4+" becomes "4" after removing "STR" and
                            // "+", and GetStarRating maps that value.
                            oHotelStay.BasicPropertyInfo.StarRating = HotelProperty.GetStarRating(x.rating.code.Replace("STR", "").Replace("+", "").Trim());
                            // Each new rating is appended once to the comma list, e.g. "3" then
                            // "4" gives "3,4".
                            if (response.Filter.HotelRating == null || !response.Filter.HotelRating.Contains(oHotelStay.BasicPropertyInfo.StarRating))
                                response.Filter.HotelRating += (string.IsNullOrEmpty(response.Filter.HotelRating) ? "" : ",") + oHotelStay.BasicPropertyInfo.StarRating;
                        }
                        // Hotels still missing a name or pictures after the lookup are skipped
                        // before their offers are read and are not counted in ParseCount.
                        if (string.IsNullOrEmpty(oHotelStay.BasicPropertyInfo.HotelName) || string.IsNullOrEmpty(oHotelStay.BasicPropertyInfo.HotelPictures))
                        {
                            continue;
                        }
                        // bedType lists the mapped boards of the current offer, and totalAmount
                        // keeps the lowest qualifying offer price for this hotel, with 0 meaning
                        // none yet.
                        string bedType = string.Empty;
                        decimal totalAmount = 0;
                        DateTime CancelDate = default(DateTime);
                        foreach (availResponseHotelResponseOffer room in x.offers)
                        {
                            string mealBasis = string.Empty;
                            bedType = string.Empty;
                            // Each roomOffer is one room of the offer, carrying its own board
                            // type.
                            foreach (var offer in room.roomOffers)
                            {
                                mealBasis = MapHotelBoardBasis.GetMappedBoardBasis(offer.boardType.Value);

                                // The upper-cased MealType is split on commas, e.g. "bb,hb"
                                // becomes "BB" and "HB", and a room's board must match one of them
                                // exactly.
                                if (string.IsNullOrEmpty(_searchRequest.Request.MealType) || _searchRequest.Request.MealType.ToUpper().Split(',').Contains(mealBasis))
                                {
                                    // Only boards that MapHotelBoardBasis marks as master boards
                                    // are added to the filter list.
                                    if ((response.Filter.Meals == null || !response.Filter.Meals.Contains(mealBasis)) && MapHotelBoardBasis.IsMasterBoardBasis(mealBasis))
                                    {
                                        response.Filter.Meals += (string.IsNullOrEmpty(response.Filter.Meals) ? "" : ",") + mealBasis;
                                    }
                                    if (oHotelStay.BasicPropertyInfo.Meals == null || !oHotelStay.BasicPropertyInfo.Meals.Contains(mealBasis))
                                        oHotelStay.BasicPropertyInfo.Meals += (string.IsNullOrEmpty(oHotelStay.BasicPropertyInfo.Meals) ? "" : ",") + mealBasis;
                                    // Adds one entry per matching room, so the entry count below
                                    // tells how many rooms of the offer passed the meal filter.
                                    bedType += (string.IsNullOrEmpty(bedType) ? "" : ",") + MapHotelBoardBasis.GetMappedBoardBasis(offer.boardType.Value);
                                }
                                // The conversion factor is looked up by the offer's currency, and
                                // is 1 for an offer already in the requested currency.
                                ConversionRate = _searchRequest.GeneralInfo.RequestedCurrency != room.currency ? _searchRequest.CurrencyConversion.Where(conv => conv.FromCurrency == room.currency).FirstOrDefault().CurrentConversionFactor : 1;

                            }
                            // The offer qualifies only when every requested room matched; e.g.
                            // with two rooms requested and MealType "BB", an offer of one BB room
                            // and one RO room leaves one entry and is skipped.
                            if (bedType.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Count() == _searchRequest.Request.Rooms.Count())
                            {
                                var string_price = string.Empty;

                                string_price = room.totalPrice.value.ToString();


                                // A cheaper offer replaces the current one, rounded to two places,
                                // e.g. 120.50 then 99.999 leaves 100.00.
                                if ((totalAmount == 0 || totalAmount > Convert.ToDecimal(string_price)))
                                {
                                    totalAmount = Math.Round(Convert.ToDecimal(string_price),2);
                                    // CancelDate comes from the first policy's fromDate, parsed
                                    // with the exact pattern dd/MM/yyyy HH:mm; any other layout
                                    // throws and ends parsing for this reply.
                                    if (room.cancellationFeesPolicy != null)
                                    {
                                        if (room.cancellationFeesPolicy[0].fromDate != null || room.cancellationFeesPolicy[0].fromDate != null)
                                            CancelDate = DateTime.ParseExact(room.cancellationFeesPolicy[0].fromDate, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                        else
                                            CancelDate = Convert.ToDateTime(DateTime.Now);
                                    }
                                }
                            }
                        }

                        // A hotel is added only when some offer qualified; the price is converted
                        // with the rate left by the last room offer, e.g. 100 × 1.1 gives 110.00.
                        if (totalAmount > 0)
                        {
                            // bedType here holds the boards of the last offer examined, not
                            // necessarily the cheapest one.
                            if (oHotelStay.BasicPropertyInfo.BedType == null || !oHotelStay.BasicPropertyInfo.BedType.Contains(bedType))
                                oHotelStay.BasicPropertyInfo.BedType += (string.IsNullOrEmpty(oHotelStay.BasicPropertyInfo.BedType) ? "" : ",") + bedType;
                            oHotelStay.TotalAmount = Math.Round(totalAmount * ConversionRate, 2);
                            // Passes the agent's PrePaymentDeadline plus one to the shared policy
                            // builder along with the cancel date.
                            oHotelStay.BasicPropertyInfo.CnxPolicy = CancelPolicy.getCnxPolicy(CancelDate, _searchRequest.Agent.PrePaymentDeadline + 1);
                            ParseCount = ParseCount + 1;
                            response.HotelStays.Add(oHotelStay);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Audit.Add(traceid, EventType.Search.ToString(), ex.Message, ex.ToString(), HotelSource.Infinite.ToString(), false, string.Empty, string.Empty, 0, 0);
            }
        }

        /// <summary>
        /// Builds a HotelRoomRS for the hotel named in hotelId, with one RoomsType per supplier
        /// offer, and returns it serialized, or a serialized error when no offer survives. hotelId
        /// is "GT id|supplier code|meals": part 0 loads static data, part 1 is matched against each
        /// hotel's code, and part 2 is the optional meal filter.
        /// </summary>
        private string GetRoomRS(string pPriceRS, string hotelId)
        {
            string pOutput = string.Empty;
            try
            {
                string[] hotelInfo = hotelId.Split('|');
                string meal = string.Empty;
                // A meal filter applies only when hotelId has a third part, e.g. "G1|H9|BB,HB".
                if (hotelId.Split('|').Count() > 2)
                {
                    meal = !string.IsNullOrEmpty(hotelId.Split('|')[2]) ? hotelId.Split('|')[2] : "";
                }
                RoomStayCandidatesType[] Rooms = _searchRequest.Request.Rooms;
                string roomAmenity = string.Empty;
                string otherFacility = string.Empty;
                HotelRoomRS HotelDetails = new HotelRoomRS();
                List<RoomsType> Roomslist = new List<RoomsType>();
                List<RoomsType> Roomslist_new = null;
                List<RoomsType> Roomslist_new_filter = new List<RoomsType>();
                BasicAmenity Basic_Amenity = new BasicAmenity();
                string bedType = string.Empty;

                XmlDocument xdoc = new XmlDocument();
                // LoadXml throws on text that is not well-formed XML, so a broken reply goes
                // straight to the error output in the catch.
                xdoc.LoadXml(pPriceRS);
                Image oImage = new Image();
                HotelDetails.EchoToken = _searchRequest.EchoToken;
                HotelDetails.TransactionIdentifier = traceid;
                HotelDetails.TimeStamp = DateTime.Now;
                HotelDetails.SourceId = (byte)HotelSource.Infinite;
                Request request = _searchRequest.Request;
                SerializeDeserialize<HotelResults> serialize = new SerializeDeserialize<HotelResults>();
                HotelResults hotelResults = serialize.DeserializeData(pPriceRS.Replace("<?xml version=\"1.0\"?>", ""));
                // A null deserialization result returns the input text unchanged.
                if (hotelResults != null)
                {
                    foreach (Envelope oEnvelope in hotelResults.Envelope)
                    {
                        foreach (availResponseHotelResponse x in oEnvelope.Body.hotelAvailabilityResponse.availResponse)
                        {
                            // If the same hotel code appears in more than one envelope, each match
                            // rebuilds the room list and the last one sets pOutput.
                            if (x.code == hotelInfo[1])
                            {
                                HotelDetails.HotelCode = x.code;
                                HotelStaticData htlStaticData = new HotelStaticData();
                                htlStaticData.GTHotelId = hotelInfo[0];
                                // Static data for this single hotel replaces the city-wide set
                                // kept on the search request.
                                _searchRequest.dsHotelData = htlStaticData.GetHotelDetailByGTHotelId();
                                if (_searchRequest.dsHotelData != null)
                                    HotelProperty.GetHotelData(ref HotelDetails, _searchRequest.dsHotelData, ref Basic_Amenity, ref otherFacility);
                                if (x.name != null && string.IsNullOrEmpty(HotelDetails.HotelName))
                                    HotelDetails.HotelName = x.name;
                                if (x.rating.code != null && string.IsNullOrEmpty(HotelDetails.StarRating))
                                    HotelDetails.StarRating = HotelProperty.GetStarRating(x.rating.code.Replace("STR", "").Replace("+", "").Trim());
                                HotelDetails.GTCityId = _searchRequest.Request.HotelCity.GTCityId;
                                HotelDetails.CountryCode = _searchRequest.Request.HotelCity.CountryCode;
                                HotelProperty.GetCityInfo(ref HotelDetails, _searchRequest.Request.HotelCity);

                                RoomsType oRoom = new RoomsType();
                                Roomslist = new List<RoomsType>();
                                List<string> boardList = new List<string>();
                                List<string> roomBasis = new List<string>();
                                RoomsType Roomslist_val = new RoomsType();
                                foreach (availResponseHotelResponseOffer rooms in x.offers)
                                {
                                    // Each offer gets its own conversion factor from its currency.
                                    ConversionRate = _searchRequest.GeneralInfo.RequestedCurrency != rooms.currency
                                        ? _searchRequest.CurrencyConversion.Where(conv => conv.FromCurrency == rooms.currency).FirstOrDefault().CurrentConversionFactor : 1;

                                    List<Image> images = new List<Image>();
                                    Roomslist_val = new RoomsType();
                                    boardList = new List<string>();
                                    roomBasis = new List<string>();
                                    Roomslist_val.Status = "CheckRates";
                                    Roomslist_val.CheckCNX = true;
                                    Roomslist_val.CheckRatesMandatory = false;



                                    // boardList and roomBasis hold one entry per room of the
                                    // offer, in room order.
                                    foreach (var item in rooms.roomOffers)
                                    {
                                        boardList.Add(item.boardType.Value);
                                        roomBasis.Add(item.roomType.Value);
                                    }

                                    Roomslist_val.RoomType = HotelRoomsInfo.GetHotelRoomInfo(roomBasis);
                                    // The filter meal type is taken from the first room's board
                                    // only.
                                    Roomslist_val.FilterMealType = MapHotelBoardBasis.GetMappedBoardBasis(boardList[0].ToUpper());
                                    Roomslist_val.BoardBasis = HotelRoomsInfo.GetHotelRoomInfo(boardList);
                                    // Price is converted to the requested currency and rounded to
                                    // two places.
                                    Roomslist_val.TotalPrice = Math.Round(Convert.ToDecimal(rooms.totalPrice.value) * ConversionRate, 2);
                                    Roomslist_val.RoomAmenities = Basic_Amenity;
                                    Roomslist_val.OtherFacilities = otherFacility;
                                    CancelPenaltiesType cPenalties = new CancelPenaltiesType();
                                    List<CancelPenaltyType> cancelPenalities = new List<CancelPenaltyType>();
                                    if (rooms.cancellationFeesPolicy != null)
                                    {
                                        foreach (availResponseHotelResponseOfferCancellationFeesPolicy fees in rooms.cancellationFeesPolicy)
                                        {
                                            CancelPenaltyType oCanPen = new CancelPenaltyType();
                                            oCanPen.AmountPercent = new AmountPercentType();
                                            oCanPen.AmountPercent.BasisType = AmountPercentTypeBasisType.Item3;
                                            oCanPen.AmountPercent.Amount = Math.Round(Convert.ToDecimal(fees.price) * ConversionRate, 2);
                                            string fromDate = fees.fromDate;
                                            string toDate = fees.toDate;
                                            // Both policy dates must match dd/MM/yyyy HH:mm
                                            // exactly; a mismatch throws and the whole method
                                            // returns the error output.
                                            DateTime deadline = DateTime.ParseExact(toDate, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                            DateTime fromdeadline = DateTime.ParseExact(fromDate, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                            // A policy whose from and to times are equal is
                                            // extended to the checkout date only when it is the
                                            // offer's sole policy.
                                            if (deadline == fromdeadline)
                                            {
                                                if (rooms.cancellationFeesPolicy.Count() == 1)
                                                    deadline = _searchRequest.Request.StayDateRange.End;
                                            }
                                            CancelPolicy.getCancelPolicyDeadLine(ref oCanPen, _searchRequest.Agent, fromdeadline, deadline, traceid, HotelSource.Infinite.ToString(), ref cancelPenalities);
                                        }
                                    }
                                    else
                                        CancelPolicy.getDefaultCancelPolicy(ref cPenalties, _searchRequest.Request.StayDateRange.End);

                                    // The code reads offerCode|hotelCode|sourceId|encoded info,
                                    // with the encoded part holding total|currency|cancel date
                                    // from GetInfo. CheckRatesRQ takes part 0, GetBookingRQ takes
                                    // the third part from the end, and CheckRatesRS decodes the
                                    // last part to compare prices.
                                    Roomslist_val.RoomTypeCode = rooms.offerCode + "|" + x.code + "|" + HotelDetails.SourceId + "|" + GetInfo(rooms.totalPrice.value.ToString(), rooms.currency, rooms.cancellationFeesPolicy != null ? rooms.cancellationFeesPolicy[0].fromDate : DateTime.Now.Date.ToShortDateString());
                                    if (!string.IsNullOrEmpty(meal))
                                    {
                                        // With a meal filter, an offer is listed only when the
                                        // number of boards found in the filter equals the number
                                        // of requested rooms.
                                        var _Roomslist_new = boardList.Where(o => meal.ToString().ToUpper().Split(',').Contains(MapHotelBoardBasis.GetMappedBoardBasis(o.ToUpper()))).ToList();
                                        // E.g. two requested rooms, meal "BB" and boards "BB" and
                                        // "HB" give one match, so the offer is left out.
                                        if (Rooms.Count() == _Roomslist_new.Count)
                                            Roomslist.Add(Roomslist_val);
                                    }
                                    else
                                        Roomslist.Add(Roomslist_val);

                                    // Penalties are attached after the Add above, which still
                                    // works because the list holds this same RoomsType object.
                                    if (cancelPenalities != null && cancelPenalities.Count > 0)
                                        cPenalties.CancelPenalties = cancelPenalities.ToArray();
                                    Roomslist_val.CancelPolicies = cPenalties;
                                    Roomslist_val.CnxPolicy = CancelPolicy.getCnxPolicy(Roomslist_val.CancelPolicies.CancelPenalties);
                                }
                                // No offer left after filtering gives the "Rooms Not Available"
                                // error output and an audit entry.
                                if (Roomslist != null && Roomslist.Count > 0)
                                {
                                    HotelDetails.RoomTypes = Roomslist.ToArray();
                                    pOutput = Common.Serialize(HotelDetails);
                                }
                                else
                                {
                                    pOutput = Audit.SerializeError("Sorry! Rooms Not Available", traceid);
                                    Audit.Add(traceid, EventType.PriceRoom.ToString(), "Sorry! Rooms Not Available", Common.Serialize(_searchRequest), HotelSource.Infinite.ToString(), false, "", "", 0, 0);
                                }
                            }
                        }

                    }
                }
                else
                {
                    pOutput = pPriceRS;
                }
            }
            catch (Exception ex)
            {
                pOutput = Audit.SerializeError(ex.Message, traceid);
                Audit.Add(traceid, EventType.PriceRoom.ToString(), ex.Message, ex.ToString(), HotelSource.Infinite.ToString(), false, "", "", 0, 0);
            }
            return pOutput;
        }

        /// <summary>
        /// Maps a two-letter board code to display text, e.g. "HB" to "Half board"; any code not
        /// listed falls back to "Room only".
        /// </summary>
        private string GetBoardBasis(string id)
        {
            switch (id)
            {
                case "AI":
                    return "all inclusive";
                case "FB":
                    return "Full board";
                case "HB":
                    return "Half board";
                case "RB":
                    return "Bed and breakfast";
                case "RD":
                    return "See room description";
                case "RG":
                    return "Room and gala dinner";
                case "RO":
                    return "Room only";
                default:
                    return "Room only";
            }
        }

        /// <summary>
        /// Prebooks the chosen offer and returns a serialized CheckRatesRS; the raw reply is saved
        /// under CheckRates_RS_ + traceid, where GetBookingRQ later reads the offer code.
        /// </summary>
        public string CheckRates(CheckRatesRQ CheckRatesRequest)
        {
            string pOutput = string.Empty;
            string pCheckRatesRS = string.Empty;
            traceid = CheckRatesRequest.TraceId;
            CheckRatesRequest.TraceId = traceid;
            try
            {
                if (getCredentials(CheckRatesRequest.AgentSupplierMapping))
                {
                    string pPreBookingRQ = string.Empty;
                    try
                    {
                        pPreBookingRQ = CheckRatesRQ(CheckRatesRequest);
                        Audit.SaveXml("Infinite/Booking/CheckRates_RQ_" + traceid, HidePassword(pPreBookingRQ));
                    }
                    catch (Exception ex)
                    {
                        Audit.Add(traceid, EventType.CheckRates.ToString(), "error while generating book request: Exception - " + ex.Message, ex.ToString(), HotelSource.Infinite.ToString(), false, "", "", 0, 0);
                    }
                    // Any failure here, including a request that could not be built, is audited,
                    // and pOutput stays empty.
                    if (GetSupplierRS(pPreBookingRQ, "getPreBookingInfo", ref pCheckRatesRS))
                    {
                        try
                        {
                            Audit.SaveXml("Infinite/Booking/CheckRates_RS_" + traceid, pCheckRatesRS);
                            pOutput = CheckRatesRS(pCheckRatesRS, CheckRatesRequest);
                            Audit.Add(traceid, EventType.CheckRates.ToString(), "successfully done supplier prebooking", string.Empty, HotelSource.Infinite.ToString(), true, HidePassword(pPreBookingRQ), pCheckRatesRS, 0, 0);
                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid, EventType.CheckRates.ToString(), "exception while parsing prebooking response: Exception - " + ex.Message, ex.ToString(), HotelSource.Infinite.ToString(), false, HidePassword(pPreBookingRQ), "", 0, 0);
                        }
                    }
                    else
                    {
                        Audit.Add(traceid, EventType.CheckRates.ToString(), "exception while supplier booking interation", string.Empty, HotelSource.Infinite.ToString(), false, HidePassword(pPreBookingRQ), pCheckRatesRS, 0, 0);
                    }
                }
                else
                    Audit.Add(traceid, EventType.CheckRates.ToString(), "Credentials Not Found", string.Empty, HotelSource.Infinite.ToString(), false, string.Empty, string.Empty, 0, 0);
            }
            catch (Exception ex)
            {
                // On an unexpected error, whatever reply text was captured, possibly empty, is
                // parsed, which gives a Fail response or the exception text.
                pOutput = CheckRatesRS(pCheckRatesRS, CheckRatesRequest);
                Audit.Add(traceid, EventType.CheckRates.ToString(), ex.Message, ex.ToString(), HotelSource.Infinite.ToString(), false, string.Empty, string.Empty, 0, 0);
            }
            return pOutput;
        }

        /// <summary>
        /// Takes the hotel code from part 1 of HotelId and the offer code from part 0 of
        /// RoomTypeCode, the layouts Price produced.
        /// </summary>
        private string CheckRatesRQ(CheckRatesRQ CheckRequest)
        {
            StringBuilder strRequest = new StringBuilder();
            strRequest.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:v2=\"http://webservice.gekko-holding.com/v2_4\">");
            strRequest.Append("<soapenv:Header/>");
            strRequest.Append("<soapenv:Body>");
            strRequest.Append("<v2:getPreBookingInfo>");
            strRequest.Append("<language>EN</language>");
            strRequest.Append("<identification clientId=\"" + clientCode + "\" password=\"" + _password + "\" customerKey=\"\"/>");
            strRequest.Append("<searchCriteria>");
            strRequest.Append("<hotelCode code=\"" + XmlEscape(CheckRequest.Accommodation.HotelId.Split('|')[1]) + "\"/>");
            strRequest.Append("<startDate>" + CheckRequest.StayDateRange.Start.ToString("yyyy-MM-dd") + "</startDate>");
            strRequest.Append("<endDate>" + CheckRequest.StayDateRange.End.ToString("yyyy-MM-dd") + "</endDate>");
            strRequest.Append("<offerCode>" + XmlEscape(CheckRequest.Accommodation.RoomTypeCode.Split('|')[0]) + "</offerCode>");
            strRequest.Append("</searchCriteria>");
            strRequest.Append("</v2:getPreBookingInfo>");
            strRequest.Append("</soapenv:Body>");
            strRequest.Append("</soapenv:Envelope>");
            return strRequest.ToString();
        }

        /// <summary>
        /// Maps a prebooking reply to CheckRatesRS, whose Status stays "Fail" unless the whole
        /// parse block completes, and becomes the exception text on a failure inside it. It also
        /// rewrites the room cached by Price to carry the confirmed price and policy.
        /// </summary>
        private string CheckRatesRS(string PreBookingRS, CheckRatesRQ CheckRatesRequest)
        {
            string pOutput = string.Empty;
            try
            {
                SerializeDeserialize<Envelope> serialize = new SerializeDeserialize<Envelope>();
                Envelope prebooking = serialize.DeserializeData(PreBookingRS.Replace("<?xml version=\"1.0\"?>", ""));
                CheckRatesRS response = new CheckRatesRS();
                response.TraceId = traceid;
                response.Status = "Fail";
                if (prebooking != null)
                {
                    try
                    {
                        string currency = string.Empty;
                        // Currency is read only when every element along the path is present.
                        if (prebooking != null && prebooking.Body != null && prebooking.Body.getPreBookingInfoResponse != null && prebooking.Body.getPreBookingInfoResponse.preBookingInfo != null && prebooking.Body.getPreBookingInfoResponse.preBookingInfo.offerPrice != null && prebooking.Body.getPreBookingInfoResponse.preBookingInfo.offerPrice.totalPrice != null && !string.IsNullOrEmpty(prebooking.Body.getPreBookingInfoResponse.preBookingInfo.offerPrice.totalPrice.currency))
                            currency = prebooking.Body.getPreBookingInfoResponse.preBookingInfo.offerPrice.totalPrice.currency;
                        // With no currency or the requested one, ConversionRate keeps whatever
                        // value the field already holds on this instance.
                        if (!string.IsNullOrEmpty(currency) && CheckRatesRequest.GeneralInfo.RequestedCurrency != currency)
                            ConversionRate = CheckRatesRequest.CurrencyConversion.Where(x => x.FromCurrency == currency).FirstOrDefault().CurrentConversionFactor;
                        // Stored as a string rounded to two places; the comparison with the
                        // encoded price below is a string comparison.
                        response.TotalAmount = Math.Round(prebooking.Body.getPreBookingInfoResponse.preBookingInfo.offerPrice.totalPrice.value * ConversionRate, 2).ToString();
                        CancelPenaltiesType cPenalties = new CancelPenaltiesType();
                        List<CancelPenaltyType> cancelPenalities = new List<CancelPenaltyType>();
                        if (prebooking.Body.getPreBookingInfoResponse.preBookingInfo.cancellationFeesPolicy != null)
                        {
                            foreach (preBookingInfoCancellationFeesPolicy fees in prebooking.Body.getPreBookingInfoResponse.preBookingInfo.cancellationFeesPolicy)
                            {
                                CancelPenaltyType oCanPen = new CancelPenaltyType();
                                oCanPen.AmountPercent = new AmountPercentType();
                                oCanPen.AmountPercent.BasisType = AmountPercentTypeBasisType.Item3;
                                oCanPen.AmountPercent.Amount = Math.Round(fees.price * ConversionRate, 2);
                                string fromDate = fees.fromDate;
                                string toDate = fees.toDate;
                                DateTime deadline = DateTime.ParseExact(toDate, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                DateTime fromdeadline = DateTime.ParseExact(fromDate, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                                // Equal from and to times always move the deadline to checkout
                                // here, whatever the number of policies.
                                if (deadline == fromdeadline)
                                    deadline = CheckRatesRequest.StayDateRange.End;
                                CancelPolicy.getCancelPolicyDeadLine(ref oCanPen, CheckRatesRequest.Agent, fromdeadline, deadline, traceid, HotelSource.Infinite.ToString(), ref cancelPenalities);
                            }
                        }
                        else
                            CancelPolicy.getDefaultCancelPolicy(ref cPenalties, CheckRatesRequest.StayDateRange.End);
                        cPenalties.CancelPenalties = cancelPenalities.ToArray();
                        // Every penalty is set to the full total, with percent 0, and starts one
                        // day earlier, e.g. total "250.00" starting on day D becomes 250.00 from D
                        // minus one.
                        cPenalties.CancelPenalties.Where(x => x.AmountPercent != null).ToList().ForEach(x =>
                        {
                            x.AmountPercent.Amount = Convert.ToDecimal(response.TotalAmount);
                            x.AmountPercent.Percent = 0;
                            x.AmountPercent.BasisType = AmountPercentTypeBasisType.Item3;
                            x.Start = x.Start.AddDays(-1);

                        });
                        // Only the earliest-starting penalty is kept.
                        cPenalties.CancelPenalties = cPenalties.CancelPenalties?.OrderBy(x => x.Start).Take(1).ToArray();
                        response.CancelPolicies = cPenalties;
                        try
                        {
                            // Loads the room list cached by Price so the chosen room reflects the
                            // prebooking result.
                            var strPrice = Audit.FetchHotelXml("Rooms/ParseRS_" + traceid + "_" + HotelSource.Infinite.ToString());
                            var DedupRooms = Common.Deserialize<HotelRoomRS>(strPrice);
                            for (int i = 0; i < DedupRooms.RoomTypes.Count(); i++)
                            {
                                if (CheckRatesRequest.Accommodation.RoomTypeCode == DedupRooms.RoomTypes[i].RoomTypeCode)
                                {
                                    DedupRooms.RoomTypes[i].CancelPolicies = cPenalties;
                                    // Decodes the last '|' part of RoomTypeCode and takes its
                                    // first field, the price from GetInfo; e.g. encoded
                                    // "100|EUR|d" against "100.00" differ as strings, so
                                    // TotalPrice is set to 100.00.
                                    if (response.TotalAmount != EncryptDecryptData.Decode(CheckRatesRequest.Accommodation.RoomTypeCode.Split('|')[CheckRatesRequest.Accommodation.RoomTypeCode.Split('|').Length - 1]).Split('|')[0])
                                    {
                                        DedupRooms.RoomTypes[i].TotalPrice = Math.Round(Convert.ToDecimal(response.TotalAmount), 2);
                                    }

                                    break;
                                }
                            }
                            // The UTF-16 declaration that Common.Serialize emits is stripped
                            // before saving.
                            Audit.SaveXml("Rooms/ParseRS_" + traceid + "_" + HotelSource.Infinite.ToString(), Common.Serialize(DedupRooms).Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", ""));

                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid, EventType.CheckRates.ToString(), ex.Message, ex.ToString(), HotelSource.Infinite.ToString(), false, "", "", 0, 0);
                        }
                        try
                        {
                            // The voucher note is appended to ImportantInfo, separated by "</br>"
                            // when text is already there.
                            if (prebooking.Body.getPreBookingInfoResponse.preBookingInfo.voucherObservation != null && prebooking.Body.getPreBookingInfoResponse.preBookingInfo.voucherObservation != null)
                            {
                                response.ImportantInfo += (!string.IsNullOrEmpty(response.ImportantInfo) ? "</br>" : "") + prebooking.Body.getPreBookingInfoResponse.preBookingInfo.voucherObservation;
                            }
                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid, EventType.CheckRates.ToString(), ex.Message, ex.ToString(), HotelSource.Infinite.ToString(), false, "", "", 0, 0);
                        }
                        response.Status = "Success";
                    }
                    catch (Exception ex)
                    {
                        response.Status = ex.Message;
                        Audit.Add(traceid, EventType.CheckRates.ToString(), ex.Message, ex.ToString(), HotelSource.Infinite.ToString(), false, "", "", 0, 0);
                    }
                }
                pOutput = Common.Serialize(response);
            }
            catch (Exception ex)
            {
                pOutput = ex.Message;
                Audit.Add(traceid, EventType.CheckRates.ToString(), ex.Message, ex.ToString(), HotelSource.Infinite.ToString(), false, "", "", 0, 0);
            }
            return pOutput;
        }

        /// <summary>
        /// Books the offer and returns a serialized HotelBookRS, or an empty string when no booking
        /// was sent or the reply could not be read.
        /// </summary>
        public string Book(HotelBookRQ BookRequest)
        {
            string pOutput = string.Empty;
            bool status = false;
            if (getCredentials(BookRequest.AgentSupplierMapping))
            {
                string pBookingRQ = string.Empty;
                string pBookingRS = string.Empty;
                traceid = BookRequest.TraceId;

                try
                {
                    pBookingRQ = GetBookingRQ(BookRequest);
                    Audit.SaveXml("Infinite/Booking/RQ_" + traceid, HidePassword(pBookingRQ));
                }
                catch (Exception ex)
                {
                    Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "Infinite:- error while generating book request: Exception- " + ex.Message, "", "", false);
                }
                // The app setting is checked first, so no booking request is sent unless
                // IsBookingLive is "1"; otherwise the attempt is logged as a failed interaction.
                if (Convert.ToString(ConfigurationManager.AppSettings["IsBookingLive"]) == "1" && GetSupplierRS(pBookingRQ, "hotelBooking", ref pBookingRS))
                {
                    try
                    {
                        pOutput = GetBookingRS(pBookingRS, BookRequest, ref status);
                        Audit.Add(traceid, EventType.Book.ToString(), "successfull supplier interation", string.Empty, HotelSource.Infinite.ToString(), true, HidePassword(pBookingRQ), pBookingRS, 0, 0);
                    }
                    catch (Exception ex)
                    {
                        Audit.Add(traceid, EventType.Book.ToString(), "exception while parsing response: Exception- " + ex.Message, ex.ToString(), HotelSource.Infinite.ToString(), false, HidePassword(pBookingRQ), "", 0, 0);
                        Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "exception while parsing booking response: Exception- " + ex.Message, ex.ToString() + " | Request:-" + HidePassword(pBookingRQ), HotelSource.Infinite.ToString(), false);
                    }
                }
                else
                {
                    Audit.Add(traceid, EventType.Book.ToString(), "exception while supplier booking interation", string.Empty, HotelSource.Infinite.ToString(), false, HidePassword(pBookingRQ), pBookingRS, 0, 0);
                    Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "exception while supplier booking interation", "Request:-" + HidePassword(pBookingRQ) + " Response:-" + pBookingRS, HotelSource.Infinite.ToString(), false);
                }
                // The reply is saved even when empty, e.g. when booking is not live.
                Audit.SaveXml("Infinite/Booking/RS_" + traceid, pBookingRS);
                // With IsSaveBookingLogs set to "1", the trace's logs are copied under the file
                // booking id.
                if (Convert.ToString(ConfigurationManager.AppSettings["IsSaveBookingLogs"]) == "1")
                    Audit.CopyLogsByTraceId(traceid, BookRequest.FileBookingId, HotelSource.Infinite.ToString());
            }
            else
                Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "Credentials Not Found", "", HotelSource.Infinite.ToString(), false);
            return pOutput;
        }

        /// <summary>
        /// Needs the prebooking reply that CheckRates saved for this trace; LoadXml throws when it
        /// is missing or not XML, and Book logs that error. ClientRef is "INF" plus a timestamp to
        /// the second.
        /// </summary>
        private string GetBookingRQ(HotelBookRQ BookRequest)
        {
            StringBuilder strRequest = new StringBuilder();
            string ClientRef = "INF" + DateTime.Now.ToString("ddMMyyyyHHmmss");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Audit.FetchHotelXml("Infinite/Booking/CheckRates_RS_" + traceid));
            strRequest.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:v2=\"http://webservice.gekko-holding.com/v2_4\">");
            strRequest.Append("<soapenv:Header/>");
            strRequest.Append("<soapenv:Body>");
            strRequest.Append("<v2:bookHotel>");
            strRequest.Append("<language>EN</language>");
            strRequest.Append("<identification clientId=\"" + clientCode + "\" password=\"" + _password + "\" customerKey=\"\"/>");
            strRequest.Append("<bookRequest>");
            strRequest.Append("<statisticalFields>");
            strRequest.Append("<statisticalField type=\"" + "RM_EXTERNAL_REF" + "\" value=\"" + ClientRef + "\"/>");
            strRequest.Append("</statisticalFields>");
            // The third part from the end of RoomTypeCode is the hotel code; for
            // "offer|hotel|source|info", length 4 minus 3 gives index 1.
            strRequest.Append("<hotelBooking hotelCode=\"" + XmlEscape(BookRequest.Accommodation.RoomTypeCode.Split('|')[BookRequest.Accommodation.RoomTypeCode.Split('|').Length - 3]) + "\">");
            strRequest.Append("<checkIn>" + BookRequest.StayDateRange.Start.ToString("yyyy-MM-dd") + "</checkIn>");
            strRequest.Append("<checkOut>" + BookRequest.StayDateRange.End.ToString("yyyy-MM-dd") + "</checkOut>");
            strRequest.Append("<bookedOffer>");
            // The offer code comes from the prebooking reply rather than from RoomTypeCode, so the
            // booking uses the code the supplier returned at prebooking.
            strRequest.Append("<code>" + XmlEscape(doc.GetElementsByTagName("preBookingInfo").Item(0).SelectSingleNode("offerCode").InnerText) + "</code>");
            strRequest.Append("<bookedRooms>");
            int j = 0;
            for (int i = 0; i < BookRequest.Rooms.Count(); i++)
            {
                // roomIndex counts from 0 in the same order as the request's rooms.
                strRequest.Append("<bookedRoom roomIndex=\"" + j++ + "\">");
                for (int k = 0; k < BookRequest.Rooms[i].Adults.Count(); k++)
                {
                    // Dots are removed before mapping, e.g. "Mrs." becomes "Mrs" and then "MRS".
                    strRequest.Append("<v2:pax title=\"" + GetTitle(BookRequest.Rooms[i].Adults[k].Title.Replace(".", "")) + "\">");
                    strRequest.Append("<firstName>" + XmlEscape(BookRequest.Rooms[i].Adults[k].FirstName) + "</firstName>");
                    strRequest.Append("<lastName>" + XmlEscape(BookRequest.Rooms[i].Adults[k].LastName) + "</lastName>");
                    strRequest.Append("</v2:pax>");
                }
                if (BookRequest.Rooms[i].Childs != null && BookRequest.Rooms[i].Childs.Length > 0)
                {
                    for (int l = 0; l < BookRequest.Rooms[i].Childs.Length; l++)
                    {
                        // Child pax attributes use single quotes and carry the escaped age.
                        strRequest.Append("<v2:pax title='" + GetTitle(BookRequest.Rooms[i].Childs[l].Title.Replace(".", "")) + "' isChild='true' childAge='" + XmlEscape(Convert.ToString(BookRequest.Rooms[i].Childs[l].Age)) + "'>");
                        strRequest.Append("<firstName>" + XmlEscape(BookRequest.Rooms[i].Childs[l].FirstName) + "</firstName>");
                        strRequest.Append("<lastName>" + XmlEscape(BookRequest.Rooms[i].Childs[l].LastName) + "</lastName>");
                        strRequest.Append("</v2:pax>");
                    }
                }
                strRequest.Append("</bookedRoom>");
            }
            strRequest.Append("</bookedRooms>");
            strRequest.Append("</bookedOffer>");
            strRequest.Append("</hotelBooking>");
            strRequest.Append("</bookRequest>");
            strRequest.Append("</v2:bookHotel>");
            strRequest.Append("</soapenv:Body>");
            strRequest.Append("</soapenv:Envelope>");
            return strRequest.ToString();
        }

        /// <summary>
        /// The booking counts only when the segment status is "CONF" in any case; its segmentId
        /// becomes SupplierRef, which CancelBookingRQRS later sends. A reply missing the Body path
        /// throws, and the exception text is returned instead of a serialized response.
        /// </summary>
        private string GetBookingRS(string BookingRS, HotelBookRQ BookingRQ, ref bool status)
        {
            string pOutput = string.Empty;
            try
            {
                SerializeDeserialize<Envelope> serialize = new SerializeDeserialize<Envelope>();
                Envelope oBook = serialize.DeserializeData(BookingRS);
                HotelBookRS bookResponse = new HotelBookRS();
                bookResponse.FileBookingId = BookingRQ.FileBookingId;
                bookResponse.Status = "Fail";
                if (oBook.Body.bookHotelResponse.bookResponse.segments.segment != null && oBook.Body.bookHotelResponse.bookResponse.segments.segment.status.ToUpper() == "CONF")
                {
                    try
                    {
                        bookResponse.SupplierRef = oBook.Body.bookHotelResponse.bookResponse.segments.segment.segmentId;
                        status = true;
                        bookResponse.Status = "Success";
                    }
                    catch (Exception ex)
                    {
                        bookResponse.Status = ex.Message;
                        Audit.HotelBookingLog(traceid, EventType.Book.ToString(), ex.Message, ex.ToString(), HotelSource.Infinite.ToString(), false);
                    }
                }
                pOutput = Common.Serialize(bookResponse);
            }
            catch (Exception ex)
            {
                pOutput = ex.Message;
                Audit.HotelBookingLog(traceid, EventType.Book.ToString(), ex.Message, ex.ToString(), HotelSource.Infinite.ToString(), false);
            }
            return pOutput;
        }

        /// <summary>
        /// Cancels a booking segment by SupplierRef and returns a serialized HotelCancelRQRS, with
        /// CancelStatus "SUCCESS" and CancelId "1" on success or "Fail" otherwise. Missing
        /// credentials return an empty string, and an unexpected error returns its message.
        /// </summary>
        public string CancelBookingRQRS(HotelCancelRQRS CancelRequest)
        {
            string pOutput = string.Empty;
            string pCancelRS = string.Empty;
            traceid = CancelRequest.TraceId;
            try
            {
                if (getCredentials(CancelRequest.AgentSupplierMapping))
                {
                    StringBuilder strRequest = new StringBuilder();
                    strRequest.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                    strRequest.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:v2=\"http://webservice.gekko-holding.com/v2_4\">");
                    strRequest.Append("<soapenv:Header />");
                    strRequest.Append("<soapenv:Body>");
                    strRequest.Append("<v2:cancelBookingSegment>");
                    strRequest.Append("<language>EN</language>");
                    strRequest.Append("<identification clientId=\"" + clientCode + "\" password=\"" + _password + "\" />");
                    strRequest.Append("<segmentId>" + XmlEscape(CancelRequest.SupplierRef) + "</segmentId>");
                    strRequest.Append("</v2:cancelBookingSegment>");
                    strRequest.Append("</soapenv:Body>");
                    strRequest.Append("</soapenv:Envelope>");
                    Audit.SaveXml("Infinite/Cancel/RQ_" + traceid, HidePassword(strRequest.ToString()));
                    if (GetSupplierRS(strRequest.ToString(), "cancellation", ref pCancelRS))
                    {
                        try
                        {
                            Audit.SaveXml("Infinite/Cancel/RS_" + traceid, pCancelRS);
                            if (Convert.ToString(ConfigurationManager.AppSettings["IsSaveBookingLogs"]) == "1")
                                Audit.CopyLogsByTraceId(traceid, CancelRequest.FileBookingId, HotelSource.Infinite.ToString());
                            // Sends a booking-details request for the same segment before the
                            // cancel reply is parsed; that call's reply is not read here.
                            GetBookingDetail(CancelRequest.SupplierRef);
                            SerializeDeserialize<Envelope> serialize = new SerializeDeserialize<Envelope>();
                            Envelope oCancelBook = serialize.DeserializeData(pCancelRS.Replace("<?xml version=\"1.0\"?>", ""));
                            HotelCancelRQRS response = new HotelCancelRQRS();
                            response.CancelStatus = "Fail";
                            if (oCancelBook.Body.cancelBookingSegmentResponse != null)
                            {
                                // The supplier's status is compared without regard to case and
                                // stored upper-cased.
                                if (oCancelBook.Body.cancelBookingSegmentResponse.operationStatus.ToUpper() == "SUCCESS")
                                {
                                    response.CancelId = "1";
                                    response.CancelStatus = oCancelBook.Body.cancelBookingSegmentResponse.operationStatus.ToUpper();
                                }
                            }
                            pOutput = Common.Serialize(response);
                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid, EventType.Cancel.ToString(), ex.Message, ex.ToString(), HotelSource.Infinite.ToString(), false, "", "", 0, 0);
                        }
                    }
                    else
                    {
                        Audit.SaveXml("Infinite/Cancel/RS_" + traceid, pCancelRS);
                        Audit.Add(traceid, EventType.Cancel.ToString(), "supplier interation failed", "", HotelSource.Infinite.ToString(), false, HidePassword(strRequest.ToString()), pCancelRS, 0, 0);
                        // A failed supplier call still returns a serialized response with
                        // CancelStatus "Fail".
                        pOutput = Common.Serialize(new HotelCancelRQRS { CancelStatus = "Fail" });
                    }
                }
                else
                    Audit.Add(traceid, EventType.Cancel.ToString(), "Credentials Not Found", "", HotelSource.Infinite.ToString(), false, "", "", 0, 0);
            }
            catch (Exception ex)
            {
                pOutput = ex.Message;
            }
            return pOutput;
        }

        /// <summary>
        /// Posts pRequest and returns true with the reply in pSearchRS. It returns false on a
        /// transport failure, with pSearchRS set to the error text wrapped by Audit.SerializeError,
        /// or on a reply containing an errors element, with the raw reply left in pSearchRS. The
        /// content type always carries the action "HotelAvailability", whatever actionmethod is
        /// passed.
        /// </summary>
        private bool GetSupplierRS(string pRequest, string actionmethod, ref string pSearchRS)
        {
            try
            {
                actionmethod = "HotelAvailability";
                HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(new Uri(HotelActionURL));
                req.ContentType = "application/soap+xml;charset=utf-8;action=\"" + actionmethod + "\"";
                // These ServicePointManager settings are process-wide and are reapplied on every
                // call.
                ServicePointManager.Expect100Continue = true;
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                req.Method = "POST";
                req.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip, q=0,deflate,sdch");
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(pRequest);
                using (Stream stream = req.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();
                }

                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                {
                    StreamReader sr;
                    // Only a gzip Content-Encoding is decompressed; any other reply is read as
                    // plain text.
                    if (response.Headers.Get("Content-Encoding") != null && response.Headers.Get("Content-Encoding").ToLower() == "gzip")
                        sr = new StreamReader(new System.IO.Compression.GZipStream(response.GetResponseStream(), System.IO.Compression.CompressionMode.Decompress));
                    else
                        sr = new StreamReader(response.GetResponseStream());
                    pSearchRS = sr.ReadToEnd();
                    // The match ignores case, so "<Errors>" also counts as a failure.
                    if (pSearchRS.ToLower().Contains("<errors>")) return false;
                }
            }
            catch (WebException ex)
            {
                // A WebException without a response body yields its message; one with a body
                // yields that body, both wrapped by SerializeError.
                WebResponse errorResponse = ex.Response;
                if (errorResponse == null)
                {
                    pSearchRS = Audit.SerializeError(ex.Message, traceid);
                    return false;
                }
                Stream responseStream = errorResponse.GetResponseStream();
                pSearchRS = new StreamReader(responseStream).ReadToEnd();
                pSearchRS = Audit.SerializeError(pSearchRS, traceid);
                return false;
            }
            catch (Exception ex)
            {
                pSearchRS = Audit.SerializeError(ex.Message, traceid);
                return false;
            }
            return true;
        }

        private bool getCredentials(List<AgentSupplierMapping> AgentSupplierMapping)
        {
            string key = string.Empty;
            // This fills this instance's clientCode and _password fields, so each request is sent
            // with its own agent's account.
            return Credentials.getCredentials(AgentSupplierMapping, ref clientCode, ref _password, ref key, traceid, "INF", true);
        }

        /// <summary>
        /// Replaces the exact attribute text, e.g. password="abc" becomes password="****"; it
        /// returns the input unchanged when either the XML or the password is empty.
        /// </summary>
        private string HidePassword(string xml)
        {
            if (string.IsNullOrEmpty(xml) || string.IsNullOrEmpty(_password))
                return xml;
            return xml.Replace("password=\"" + _password + "\"", "password=\"****\"");
        }

        /// <summary>
        /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, " and ' with entities; null stays
        /// null and adds nothing when concatenated.
        /// </summary>
        private static string XmlEscape(string value)
        {
            return value == null ? null : SecurityElement.Escape(value);
        }

        /// <summary>
        /// Case-insensitive, and any title not listed becomes "MR", e.g. "Dr".
        /// </summary>
        private string GetTitle(string _title)
        {
            switch (_title.ToLower())
            {
                case "mr":
                    return "MR";
                case "ms":
                    return "MS";
                case "miss":
                    return "MISS";
                case "mrs":
                    return "MRS";
                default:
                    return "MR";
            }
        }
        /// <summary>
        /// Joins total, currency and the cancel date with '|' and encodes them, using today's date
        /// as yyyy-MM-dd when the cancel date is null; CheckRatesRS reads the total back as the
        /// first field.
        /// </summary>
        private string GetInfo(string total, string currency, string Cancelpolicy)
        {
            string result = string.Empty;
            result = total + "|" + currency;
            if (Cancelpolicy != null)
                result += "|" + Cancelpolicy;
            else
                result += "|" + DateTime.Now.ToString("yyyy-MM-dd");
            return EncryptDecryptData.Encode(result);
        }
        /// <summary>
        /// Same layout as GetInfo but takes a DateTime, formatted as yyyy-MM-dd.
        /// </summary>
        private string EncryptInfo(string total, string currency, DateTime dateTime)
        {
            string result = string.Empty;
            result = total + "|" + currency + "|" + dateTime.ToString("yyyy-MM-dd");
            return EncryptDecryptData.Encode(result);
        }
        /// <summary>
        /// Sends a getBookingDetails request for the segment, with language IT; an empty code is
        /// replaced by a fixed segment id, and the reply stays in a local variable.
        /// </summary>
        private void GetBookingDetail(string code)
        {
            string sRS = string.Empty;
            StringBuilder strRequest = new StringBuilder();
            code = string.IsNullOrEmpty(code) ? "INF29022020130253" : code;
            strRequest.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?> <soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:v2=\"http://webservice.gekko-holding.com/v2_4\">");
            strRequest.Append("<soapenv:Header />");
            strRequest.Append("<soapenv:Body>");
            strRequest.Append("<v2:getBookingDetails>");
            strRequest.Append("<language>IT</language>");
            strRequest.Append(" <identification clientId=\"" + clientCode + "\" password=\"" + _password + "\" />");
            strRequest.Append("<segmentId>" + XmlEscape(code) + "</segmentId>");
            strRequest.Append("</v2:getBookingDetails>");
            strRequest.Append("</soapenv:Body>");
            strRequest.Append("</soapenv:Envelope>");
            if (GetSupplierRS(strRequest.ToString(), "", ref sRS))
            { }
        }
        private string Canceldate(string start, string end)
        {
            string result = string.Empty;
            if (start == end)
            {
                start = Convert.ToDateTime(start).ToString("g");
                end = Convert.ToDateTime(end).ToString("g");
            }
            return result;
        }
    }
}
