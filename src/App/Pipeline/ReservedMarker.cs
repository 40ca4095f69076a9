/*
 * Declares an empty class with no members, fields or behavior.
 */
using TelneRexServiceHost.Properties;
using System.Configuration.Install;

namespace App.Pipeline {
    class ReservedMarker
        {
        }
    }
