using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace App.Core
{
    internal partial class PlcMessages
    {
        /// <summary>
        /// The user edited messages: the last seen index is forgotten, so the next request starts
        /// over.
        /// </summary>
        internal void ix()
        {
            this.lastSeen = 0;
        }

        internal Task it(JObject request)
        {
            throw new NotImplementedException("issue 5");
        }

        private Task iu(JObject commands)
        {
            throw new NotImplementedException("issue 5");
        }

        private partial struct RequestStateMachine
        {
            void IAsyncStateMachine.MoveNext()
            {
                throw new NotImplementedException("issue 5");
            }
        }
    }

    internal class SmallKeyBlock
    {
    }

    internal class af
    {
    }
}
