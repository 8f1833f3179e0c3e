using Westwind.Utilities;

namespace Westwind.Licensing
{
}
