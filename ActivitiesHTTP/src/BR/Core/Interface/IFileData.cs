using System.Collections.Generic;

namespace BR.Core.Interface
{
    public interface IFileData : IData
    {
        /// <summary>
        /// The first of the names, if any, is the name that the file is sent under.
        /// </summary>
        void AddFileInfo(IEnumerable<string> fileNames);
    }
}
