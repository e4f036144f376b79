// Stand-in for Microsoft.WindowsCE.Forms.InputPanel, the soft input panel of Windows CE's Compact
// Framework. No package serves it off Windows CE, and SimpleLogger only constructs it, so it is an
// empty class.
namespace Microsoft.WindowsCE.Forms {
	public class InputPanel {
	}
}
