/*
 * Maps numeric keys to IExpiredValue entries. getValue needs exactly three underscore-separated
 * parts: it parses the middle part as the key and asks that entry for the third, so x_5_rate asks
 * entry 5 for rate. Any other input gives null.
 */
using System;
using System.Collections.Generic;

namespace Common
{


    public class ExpiredValueStorage: Dictionary<uint, IExpiredValue>
    {

        public IExpiredValue getItem(uint type)
        {
            if (!ContainsKey(type))
                return null;

            return this[type];
        }

        public object getValue(string member) {

            string[] members = member.Split('_');
            if (members.Length == 3)
            {

                uint type = Convert.ToUInt32(members[1]);
                if (ContainsKey(type))
                {
                    return this[type].getValue(members[2]);
                }
            }
            return null;
        }
    }
}
