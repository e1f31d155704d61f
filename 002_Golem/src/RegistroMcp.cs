using System;
// REGISTRO COM POR MCP
//
// El servidor MCP por stdio de RegistroCom: lo arranca golem.mcp.json como
// hijo con la orden de abajo.
namespace Golem
{
    public static class RegistroMcp
    {
        // la palabra del modo en la línea de órdenes
        public const string ORDEN = "--com-mcp";
    }
}
