/*
 * A named list of strings holding the bit field entries of a ParameterDescription.
 */
namespace SoldaLin
{
    using System.Collections.Generic;

    public class BitField : List<string>
    {
    }
}
