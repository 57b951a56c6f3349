using System.Net.NetworkInformation;

namespace Evdara.WifiAgent.Mqtt;
