/*
 * Holds an assembly-wide static dictionary that maps string keys to integer counts.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using System.Collections.Generic;
using Microsoft.SharePoint;

class CounterRegistry
{
    internal static Dictionary<string, int> Counts;
}
