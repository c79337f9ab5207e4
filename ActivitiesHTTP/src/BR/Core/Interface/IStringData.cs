/*
 * Text content of a request whose encoding can be set by name.
 */
namespace BR.Core.Interface
{
    public interface IStringData : IData
    {
        void AddEncode(string encode);
    }
}
