/*
 * Maps a model enum value to a ModelDefinition whose one setting says whether the model supports a
 * preset filter. VIDEO_PROCESSOR gives false and CALICO gives true. Any other Models value, or an
 * enum of another type, gives null, so callers must check the result before using it.
 */
using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Reflection;
using Crestron.SimplSharpPro;
using Crestron.SimplSharpPro.CrestronThread;
using Crestron.SimplSharpPro.Diagnostics;
using Crestron.SimplSharpPro.DeviceSupport;
using Crestron.SimplSharpPro.CrestronSockets;
using Crestron.SimplSharp.CommunicationHelper;
using AVSwitchSharp;
using System.Net.Sockets;
using VWProcessorSharp;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Crestron.SimplSharp.CrestronXmlLinq;

namespace VWProcessor
{
	class ModelDefinition
	{
		public bool SupportsPresetFilter { get; set; }

		public static ModelDefinition getModelDefinition(Enum modelType)
		{
			var retVal = new ModelDefinition();

			// A null modelType fails this type test and reaches the else branch, so it also
			// returns null.
			if (modelType is Models)
			{
				switch ((Models) modelType)
				{
					case Models.VIDEO_PROCESSOR:
						retVal.SupportsPresetFilter = false;
						break;

					case Models.CALICO:
						retVal.SupportsPresetFilter = true;
						break;

					default:
						retVal = null;
						break;
				}
			}
			else
			{
				retVal = null;
			}

			return retVal;
		}
	}
}
