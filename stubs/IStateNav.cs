// Stand-in for Intel.DAL.Common.IState: a browsable view of a structure's named fields.
using Intel.DAL.Common.BinaryUtilities;

namespace Intel.DAL.Common.IState
{
    public interface IStateNav
    {
        BitData this[string field] { get; set; }
    }
}
