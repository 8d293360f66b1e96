/*
 * Contract for three async MCP entry points that each take an untyped object and return an
 * APIResult.
 */
using System.Threading.Tasks;
using Dorravel.Workspace.Abstractions.Core;

namespace Dorravel.Workspace.App.Mcp.Interfaces;

public interface IMcpApp
{
	Task<APIResult> Handle(object obj);
	Task<APIResult> GetProtectedResourceMetadata(object obj);
	Task<APIResult> MethodNotAllowed(object obj);
}
