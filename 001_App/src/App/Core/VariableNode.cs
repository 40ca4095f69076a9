using System;
using System.Collections.Generic;
using Opc.UaFx;
using Opc.UaFx.Server;

namespace App.Core
{
    internal class VariableNode : OpcVariableNode
    {
        public VariableNode(OpcFolderNode parent, OpcName name, DatabaseNodeManager manager, OpcUaNodeBase.VariableDescriptor descriptor, OpcUaNodeBase processor)
            : base(parent, name)
        {
        }

        public void InitPatronDataNDelegates(OpcContext context)
        {
            throw new NotImplementedException("issue 5");
        }

        public void ReleaseSubscription()
        {
            throw new NotImplementedException("issue 5");
        }
    }

    internal partial class DatabaseNodeManager
    {
        private void ReadStatus(List<VariableNode> nodes)
        {
            throw new NotImplementedException("issue 5");
        }

        private void SaveVariables(List<KeyValuePair<VariableNode, object>> updates)
        {
            throw new NotImplementedException("issue 5");
        }
    }
}
