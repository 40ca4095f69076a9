/*
 * Declares a covariant named-entity contract resolving to an OpcUaNodeBase subtype, plus an empty
 * marker class.
 */
using System;

namespace App.Core {
	internal interface INamedEntity<out TNode> : global::System.IEquatable<INamedEntity<OpcUaNodeBase>> where TNode : OpcUaNodeBase {
		System.Nullable<long> ID {get;}
		string Name {get;}
		TNode ResolveTyped();
	}
	internal class EmptyMarker {
		public EmptyMarker()
		{
		}
	}
}
