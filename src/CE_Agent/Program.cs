/*
 * Entry point. It creates the agent once and passes the command-line arguments to Run, which
 * blocks until monitoring ends.
 */
using CE_Agent;
using Trimble.Empower.Common;

namespace CE_Agent
{
    class Program
    {
        // Module object
       static CE_AgentClass CE_Agent = null;

        static void Main(string[] args)
        {
            if (CE_Agent == null)
            {
                CE_Agent = new CE_AgentClass();
            }

            CE_Agent.Run(args);
        }
    }
}
