using System.Data.SqlClient;
using Westwind.Utilities;

namespace Westwind.Licensing
{
}
