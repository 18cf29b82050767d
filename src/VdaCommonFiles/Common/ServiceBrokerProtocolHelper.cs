using System.IO;
using System.IO.Pipes;
using System.Text;

namespace Obrotro.VirtApp.Vda.Common
{
    /// <summary>
    /// The tasks that can be requested of the App-V service.
    /// </summary>
    public enum RequestTask
    {
        UpdateIsolationGroups,
        CleanupCache,
        AddAppVPackage,
        MountAppAttachDisk,
        StageAppAttachMsixPackage,
        RegisterAppAttachMsixPackage,
        PublishPackagedApplicationAtLogon,
        PrepareAppVServerDiscovery,
        StartAppVServerDiscovery,
        StartPackageDiscovery,
        ReportDiscoveryProgress
    }

    /// <summary>
    /// A request to the App-V service.
    /// </summary>
    public class Request
    {
        public RequestTask RequestTask { get; set; }

        public string MessageBody { get; set; }
    }

    /// <summary>
    /// The App-V service's answer to a request.
    /// </summary>
    public class Response
    {
        public bool Success { get; set; }

        public string MessageBody { get; set; }
    }

    /// <summary>
    /// Exchanges requests and responses with the App-V service over a pipe.
    /// </summary>
    public static class ServiceBrokerProtocolHelper
    {
        /// <summary>
        /// Writes the request (its task as an int, then its body) to the pipe and reads the service's response.
        /// </summary>
        public static Response SendRequest(Request request, PipeStream pipe)
        {
            var writer = new BinaryWriter(pipe, Encoding.UTF8, true);
            writer.Write((int)request.RequestTask);
            writer.Write(request.MessageBody ?? string.Empty);
            writer.Flush();

            var reader = new BinaryReader(pipe, Encoding.UTF8, true);
            return new Response { Success = reader.ReadBoolean(), MessageBody = reader.ReadString() };
        }
    }
}
