namespace BLL.Process
{
    /// <summary>
    /// An id and its name.
    /// </summary>
    public class ep<TId, TName>
    {
        public ep(TId id, TName name)
        {
            Id = id;
            Name = name;
        }
        public TId Id { get; set; }
        public TName Name { get; set; }
    }
}
