/*
 * Provides the process-wide agent context. A static constructor builds the single instance. Its
 * constructor registers it as Context.I, creates the log manager and installs the operation
 * message formatter. When settings ask for an SDK channel, it also opens a client from a resolved
 * resource string. The properties hand out these shared services. Dispose disconnects the client
 * only if one was created.
 */
using System.IO;
using System.Reflection;
using SOS.Operations;
using SOS.SDK;
using SOS.SharedContext;
using SOS.SharedContext.Logging;
using DorbeVex.Common;
using DorbeVex.SAgent;
using DorbeVex.SAgent.Contracts;

class AgentContext : ISAgentContext
{
    string applicationFolder;
    private static readonly ISAgentContext instance;
    private readonly ILogManager   logManager;
    private readonly WindowManager windowManager = new WindowManager();

    /// <summary>
    /// Stays null when no SDK channel is requested, so anything reading NorvolorClient must check
    /// for null, as Dispose does.
    /// </summary>
    private readonly INorvolorClient norvolorClient;

    static AgentContext()
    {
        instance = new AgentContext();
    }

    public AgentContext()
    {
        // Registration happens before the other fields are set, so code reached through Context.I
        // during construction sees a partly built context.
        Context.I = this;
        logManager = new LogManager();
        Operation.Formatter = new OperationMessageFormatter();

        if (ApplicationSettings.IsNeedToCreateSDKChannel)
        {
            norvolorClient = new NorvolorClient(ResourceStringDecoder.ResolveString(-1705413672), true);
        }
    }

    public static ISAgentContext GetInstance()
    {
        return instance;
    }

    public ILogManager LogManager
    {
        get
        {
            return logManager;
        }
    }

    public string ApplicationFolder
    {
        get
        {
            if (!string.IsNullOrEmpty(applicationFolder))
            {
                return applicationFolder;
            }
            // The folder is computed on first read and cached. In design mode it comes from a
            // resolved resource string; otherwise it is the directory of the assembly that defines
            // ISharedContext. A null or empty result is recomputed on every read.
            return applicationFolder = Design.Mode ? ResourceStringDecoder.ResolveString(-1705413741) : Path.GetDirectoryName(Assembly.GetAssembly(typeof (ISharedContext)).Location);
        }
    }

    public WindowManager WindowManager
    {
        get
        {
            return windowManager;
        }
    }

    public INorvolorClient NorvolorClient
    {
        get
        {
            return norvolorClient;
        }
    }

    public void Dispose()
    {
        if (NorvolorClient != null)
        {
            NorvolorClient.Disconnect();
        }
    }
}
