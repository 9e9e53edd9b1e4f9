using System.Windows.Forms;

namespace Playproof.VdjHelper {
    internal enum Where { Ready, AlreadyDone, NotFound }
}
