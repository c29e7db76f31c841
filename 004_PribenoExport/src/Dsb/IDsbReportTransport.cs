/*
 * Declares one asynchronous operation that submits an XML report under a suggested file name and
 * yields a submission result.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Pribeno.Export.Dsb
{
    public interface IDsbReportTransport
    {
        Task<DsbSubmissionResult> SubmitAsync(
            XDocument report,
            string suggestedFileName,
            CancellationToken ct);
    }
}
