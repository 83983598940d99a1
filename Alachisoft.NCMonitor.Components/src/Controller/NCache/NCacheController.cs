/*
 * Base controller that gives server controllers do-nothing defaults for start-up, node-handler
 * hooks and node removal, so each subclass overrides only the hooks it uses. The argument overload
 * of Initialize keeps the passed arguments as an ArgumentConfig array. Widget registration is left
 * to subclasses.
 */
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.DOM.Controller;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.View.Widget;

namespace Alachisoft.NCMonitor.Components.Controller.NCache;

public abstract class NCacheController : INCacheController, IController
{
	protected ArgumentConfig[] argumentConfig;

	public virtual void Initialize()
	{
	}

	public virtual void InitializeWeb(ClusterManager clusterManager)
	{
	}

	public virtual void RegisterController()
	{
	}

	public virtual void Initialize(IControllerArgument[] arguments)
	{
		// The array cast succeeds only when the runtime array type is ArgumentConfig[] (or null,
		// which leaves argumentConfig null); an IControllerArgument[] holding ArgumentConfig items
		// still throws InvalidCastException.
		argumentConfig = (ArgumentConfig[])arguments;
	}

	public virtual void RegisterView(IWidget widget)
	{
		// Every controller that takes widgets must override this, because the base throws on every
		// call.
		throw new System.Exception("The method or operation is not implemented.");
	}

	public virtual void UnRegisterView(IWidget widget)
	{
		throw new System.Exception("The method or operation is not implemented.");
	}

	protected virtual void RegisterNodeHandler()
	{
	}

	protected virtual void UnRegisterNodeHandler()
	{
	}

	public virtual void UnRegisterNode(string cluster, Node node)
	{
	}

	/// <summary>
	/// The entries buffered for a web dashboard since its last poll; controllers that buffer none
	/// have none to give.
	/// </summary>
	public virtual System.Collections.Generic.List<GraphEntry> GetStats()
	{
		return new System.Collections.Generic.List<GraphEntry>();
	}
}
