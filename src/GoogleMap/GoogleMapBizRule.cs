/*
 * Business rules that add a Google Maps key to company settings and turn NMEA coordinates or
 * postal addresses into latitude and longitude values. The two company-settings methods extend a
 * result handed in by other rules: one appends a display control to a template string, the other
 * adds a key column to a field list. getLatLongForAddress reads that stored key from the active
 * company's settings. When the key and the address are complete enough, it queries the Google Maps
 * geocoding service and parses the JSON reply into a LatLong.
 */
using System;
using System.Collections;
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Alronia;
using System.Net;
using System.IO;
using LitJson;


namespace GoogleMap
{
    public class GoogleMapBizRule : BaseBizRules
    {
        public string getGoogleMapCompanySettingsTemplate(IApplication app, IRuleContext context, Object resultValue, object[] inputParams)
        {
            // The incoming result is treated as a comma-separated list, and the settings display
            // control is appended as one more entry.
            return resultValue.ToString() + ",GoogleMap.Gui.AspNet.GoogleMapSettingsDisplay";
        }

        public IBizObjList getGoogleMapCompanySettingsDbFields(IApplication app, IRuleContext context, Object resultValue, object[] inputParams)
        {
            IBizObjList toRet = resultValue as IBizObjList;
            // Adds a single Unicode varchar field that uses googleMapKey as its db, bizobj and
            // alias name.
            IBizObj fld = toRet.insertNew();
            fld.put("dbName", "googleMapKey");
            fld.put("bizObjName", "googleMapKey");
            fld.put("aliasName", "googleMapKey");
            fld.put("dbType", "UniCodeVarChar");
            return toRet;
        }
        public string convertNmeaToWgs84(string nmea)
        {
            // Expects two degree digits, then minutes, then a hemisphere letter: 4916.45N gives 49
            // + 16.45/60 ≈ 49.27417. The result is positive for N or E and negated for any other
            // letter.
            string extracted = nmea.Substring(0,nmea.Length - 1);
            string degree = extracted.Substring(0,2);
            string minutes = extracted.Substring(2);
            string dir = nmea.Substring(nmea.Length - 1).ToUpper();
            float coordinate = int.Parse(degree) + (float.Parse(minutes) / 60);
            if ( ("E".CompareTo(dir) == 0) || ("N".CompareTo(dir) == 0) )
                return coordinate.ToString();
            return (-coordinate).ToString();
        }

        public LatLong getLatLongForAddress(IApplication app, IRuleContext context, IBizObj address)
        {
            string lat = null;
            string lng = null;
            string key = (string)ActiveCompany["settings.googleMapKey"];

            // City, state or province and zip code are required while street and country are not;
            // if any required value or the key is missing, both values stay null.
            if(!Cmn.IsEmpty(key) && !Cmn.IsEmpty(address["city"]) && !Cmn.IsEmpty(address["stateProvince"]) && !Cmn.IsEmpty(address["zipCode"]))
            {
                string request = string.Format("http://maps.google.com/maps/geo?q={0},+{1},+{2},+{3},+{4}&output=json&oe=utf8&sensor=false&key={5}", Uri.EscapeDataString(Convert.ToString(address["street1"])), Uri.EscapeDataString(Convert.ToString(address["city"])), Uri.EscapeDataString(Convert.ToString(address["stateProvince"])), Uri.EscapeDataString(Convert.ToString(address["zipCode"])), Uri.EscapeDataString(Convert.ToString(address["country.regionCode"])), key);
                HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(request);
                string jsonResponse;
                using (HttpWebResponse httpResponse = (HttpWebResponse)httpRequest.GetResponse())
                using (Stream responseStream = httpResponse.GetResponseStream())
                using (StreamReader reader = new StreamReader(responseStream))
                    jsonResponse = reader.ReadToEnd();
                IDictionary root = JsonMapper.ToObject(jsonResponse) as IDictionary;
                // Only the first placemark is read, and only the first two entries of its
                // coordinates list.
                if (root != null && root.Contains("Placemark"))
                {
                    IList placeList = (IList)root["Placemark"];
                    IDictionary placeMark = (IDictionary)placeList[0];
                    IDictionary pointDict = (IDictionary)placeMark["Point"];
                    IList coordList = (IList)pointDict["coordinates"];

                    if (coordList != null)
                    {
                        lat = coordList[0].ToString();
                        lng = coordList[1].ToString();
                    }
                }

            }

            // The first coordinate is held in lat and the second in lng, and the constructor
            // receives them in swapped order. As a result, Latitude holds the second entry and
            // Longitude the first.
            return new LatLong(lng, lat);

        }

    }
    [Serializable()]
    public class LatLong
    {
        public string Latitude = null;
        public string Longitude = null;
        public LatLong(string lat, string lng)
        {
            Latitude = lat;
            Longitude = lng;
        }
    }
}
