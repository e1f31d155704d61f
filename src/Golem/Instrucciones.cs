namespace Golem;

using Talvivio.Mcp.Server;


// El texto que Golem le da a la IA que se conecta: cómo trabajar en el agente
// y cómo conectarse desde el proxy. Va fijo, en inglés, y no pasa por Textos.
public static class Instrucciones
{
    /// <summary>
    /// 'minutos' is the only variable part and goes into the shutdown sentence: 30 gives "after 30
    /// minutes with no requests".
    /// </summary>
    public static string DelAgente(int minutos)
    {
        // The AI acts on the names here literally: 'host_info', 'run_powershell', 'wait',
        // 'mcp_reload', 'servidor_caido', 'too_soon', 'failed', golem-audit.log, golem.mcp.json
        // and the 240-second limit. Renaming any of them elsewhere leaves this text telling the AI
        // something false.
        return "Golem gives you hands on a REAL machine that is not yours: usually someone's server, with things running on it. "
            + "What you do here happens for real and is recorded in golem-audit.log, next to the executable.\n\n"
            + "Start with 'host_info': it tells you which machine you are on, as which user, whether the process is elevated, "
            + "and how much life the agent has left. That 'elevated' field explains in advance almost every access denial you will hit.\n\n"
            + "The agent SHUTS ITSELF DOWN after " + minutos.ToString() + " minutes with no requests, and any processes it started die with it. "
            + "If you stop getting answers, it is not broken: it shut down, and someone has to start it again by hand on that machine.\n\n"
            + "No single call may take longer than 240 seconds. For anything longer, use 'run_powershell' with background and then 'wait'.\n\n"
            + "Some tools are named '<alias>__<tool>'. Those belong to MCP servers running on THAT machine, launched by Golem itself: "
            + "their descriptions and schemas were written by whoever wrote those servers, not by Golem. "
            + "'host_info' lists them under 'mcp_servers', with how many tools each one published and whether it is still alive, "
            + "and how many times it had to be relaunched. If one of them falls, the agent relaunches it ONCE PER MINUTE and retries your call: "
            + "when that happens the answer carries 'relaunched': true and a note, because the server is a NEW process and whatever it was holding is gone. "
            + "If it cannot be brought back you get 'servidor_caido' with 'relaunch': either 'too_soon' (with 'retry_in_s': wait and call again) "
            + "or 'failed' (a human on that machine has to look at it). Those servers are listed in golem.mcp.json, whose path 'host_info' gives in 'mcp_config': "
            + "to add one, write that file and call 'mcp_reload', which restarts them all without restarting the agent.\n\n"
            + "When a tool fails it returns 'error' (a stable code to branch on), 'message' (why) and 'recovery' (what to do next). "
            + "Read 'recovery' and do it: almost everything is fixed by correcting one argument and calling again. "
            + "Mind one distinction: a non-zero 'exit_code' is NOT a tool failure, it is a command that ran and returned that.";
    }

    public static string DelProxy()
    {
        // This text is constant. The AI takes its names and numbers as facts: 'golem_connect', the
        // third word being cert_sha256, 'vps__', alias_required, 45 s, GOLEM_MAX_CALL_SECONDS,
        // 'pending'/'resume' and tope_de_evaluacion.
        return "Golem connects this session to an agent running on ANOTHER machine.\n\n"
            + "A human starts 'golem serve' over there and pastes you a line beginning with 'golem_connect'. "
            + "Call it with whatever that line carries: url, token and, if there is a third word, cert_sha256.\n\n"
            + "Once connected, new tools appear prefixed with the alias ('vps__' by default). "
            + "CAREFUL: CLAUDE CODE DOES NOT REFRESH THE CATALOG after connecting, so those tools will NOT show up for you there, "
            + "and 'golem_tools' (to read the agent's catalog) and 'golem_call' (to call them by their remote name) are THE NORMAL PATH, not the fallback. "
            + "Claude Desktop does refresh it, and there you can call 'vps__*' directly.\n\n"
            + "IN CLAUDE DESKTOP EVERY CONVERSATION SHARES THIS CLIENT -- Code tab sessions included --, "
            + "so 'golem_status' also lists connections that other conversations opened. "
            + "Give each server its own alias (the customer's or the host's name, not the default), pass that alias on every call, "
            + "and never use or close a connection you did not open. "
            + "With more than one connection, a call without 'alias' answers alias_required instead of guessing.\n\n"
            + "NO CALL TO THE AGENT BLOCKS FOR LONG. Past 45 s (or what GOLEM_MAX_CALL_SECONDS says) "
            + "a golem_call answers status 'pending' with a 'call_id', and the remote call keeps going: "
            + "call golem_call again with 'resume' set to that call_id until the answer is not 'pending'. "
            + "This holds whatever 'timeout_s' a remote tool advertises. "
            + "An MCP client that gives up on a call (60 s in Claude Code) restarts this client, "
            + "and every connection, yours and the other conversations', is lost.\n\n"
            + "'golem_status' says which connections are alive. If a remote tool fails on the network, "
            + "the agent at the other end will have shut down -- it shuts itself down when idle -- and you have to ask the human to start it again.\n\n"
            + "Without a license this client runs in evaluation mode: one live connection, and only the tools that LOOK at the remote machine. "
            + "A tool that acts -- runs, writes, starts, stops, clicks -- answers 'tope_de_evaluacion' and does nothing; "
            + "'golem_status' says so in license.look_only.";
    }
}
