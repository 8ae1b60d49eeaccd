using System.Collections.Generic;

namespace BookViewer {

    /// <summary>
    /// XMDF book: an ".ebix" master whose format extension is "lvf" or "zbf", with its
    /// component files of those extensions beside it; it is deleted as an .ebix book is.
    /// </summary>
    internal class ComponentFileStructure: EbixFileStructure {

        public override IEnumerable<string> SubFileExtentions => new[] { "lvf", "zbf" };
    }
}
