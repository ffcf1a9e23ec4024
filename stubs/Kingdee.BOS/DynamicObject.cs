// Stand-in for the Kingdee BOS platform: a row of a query, read by column name.
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.Orm.DataEntity
{
    public class DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string name]
        {
            get { return values[name]; }
            set { values[name] = value; }
        }
    }
}
