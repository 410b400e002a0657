using System;

namespace Profile
{
    /// <summary>
    /// The items of one type of ItemTypedStorage, kept in the id, unique and property indexes.
    /// </summary>
    public class ItemStorage
    {
        private IdItemStorage ids_ = new IdItemStorage();
        private PropertyUniqueStorage unique_ = new PropertyUniqueStorage();
        private PropertyIndexStorage index_ = new PropertyIndexStorage();

        public ItemStorage(Type itemType)
        {
        }

        public void Add(object item)
        {
            ids_.Add(item);
            try
            {
                unique_.Add(item);
            }
            catch (ArgumentException)
            {
                // a refused item leaves no entry behind
                ids_.Remove(item);
                unique_.Remove(item);
                throw;
            }
            index_.Add(item);
        }

        public void Remove(object item)
        {
            ids_.Remove(item);
            unique_.Remove(item);
            index_.Remove(item);
        }
    }
}
