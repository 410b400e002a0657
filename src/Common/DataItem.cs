using System;

namespace Common
{
    // Item of DataItemStorage: dated from Date on, or undated
    public abstract class DataItem : CMN.Record
    {
        protected virtual string f_date { get { return "date"; } }

        public DTime Date { get { return getDate(f_date); } }

        public virtual bool ActiveOnDate(DateTime date)
        {
            return Date == null || Date.Date <= date.Date;
        }
    }
}
