/*
 * Plain containers that the SQL report fills. Name/value queries add one ProxyNameValuePair per
 * row to a ProxyNameValuePairCollection. Multi-column queries add one ProxyRow per result row to a
 * ProxyRowCollection, with one pair per requested column.
 */
using System.Collections.Generic;

namespace Proxy.Utility.PrxSysInfoNetLib
{
    // base class to name/value dictionaries
    public class ProxyNameValuePair
    {
        public string Name;
        public string Value;

        public ProxyNameValuePair()
        {
        }

        public ProxyNameValuePair(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }

    public class ProxyNameValuePairCollection : List<ProxyNameValuePair>
    {
    }

    // base class to row dictionaries
    public class ProxyRow
    {
        public ProxyNameValuePairCollection Properties;
        public ProxyRow()
        {
            // Created here so readers can add column pairs right after construction, with no null
            // check.
            Properties = new ProxyNameValuePairCollection();
        }
    }

    public class ProxyRowCollection : List<ProxyRow>
    {
    }
}
