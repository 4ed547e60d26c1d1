// Stand-in for iText 7 (not served by any registry here): namespaces that the callers import
// but use nothing from. They are declared so that the using directives resolve.
namespace iText.Kernel.Colors { }

namespace iText.IO.Font { }
