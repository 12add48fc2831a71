/*
 * Keeps a one-to-one pairing between application channels and network names in two dictionaries,
 * one for each direction. Every method that changes the pairing updates both dictionaries
 * together, and looking up an unknown key returns a default value instead of throwing.
 */
using System.Collections.Generic;

namespace Vector.CANalyzer.DatabaseUtils
{
  public class SimSetupNetworkNames
  {
    public void SetSimSetupNetworkName(ApplicationChannel channel, string name)
    {
      // Remove previous entries
      if (m_Names2Channels.ContainsKey(name))
      {
        m_Channels2Names.Remove(m_Names2Channels[name]);
      }

      if (m_Channels2Names.ContainsKey(channel))
      {
        m_Names2Channels.Remove(m_Channels2Names[channel]);
      }

      // Add current entry
      m_Names2Channels[name] = channel;
      m_Channels2Names[channel] = name;
    }

    public string GetSimSetupNetworkName(ApplicationChannel channel)
    {
      if (m_Channels2Names.ContainsKey(channel))
      {
        return m_Channels2Names[channel];
      }
      return "";
    }

    public ApplicationChannel GetApplicationChannel(string simSetupNetworkName)
    {
      if (m_Names2Channels.ContainsKey(simSetupNetworkName))
      {
        return m_Names2Channels[simSetupNetworkName];
      }

      // An unknown name yields channel 0 with BUS_TYPE_NONE rather than an exception.
      return new ApplicationChannel(0, BusType.BUS_TYPE_NONE);
    }

    public void RemoveNetworkName(string simSetupNetworkName)
    {
      if (m_Names2Channels.ContainsKey(simSetupNetworkName))
      {
        ApplicationChannel channel = m_Names2Channels[simSetupNetworkName];
        if (m_Channels2Names.ContainsKey(channel))
        {
          m_Channels2Names.Remove(channel);
        }
        m_Names2Channels.Remove(simSetupNetworkName);
      }
    }

    public void RemoveChannel(ApplicationChannel channel)
    {
      if (m_Channels2Names.ContainsKey(channel))
      {
        string networkName = m_Channels2Names[channel];
        if (m_Names2Channels.ContainsKey(networkName))
        {
          m_Names2Channels.Remove(networkName);
        }
        m_Channels2Names.Remove(channel);
      }
    }

    public void Clear()
    {
      m_Channels2Names.Clear();
      m_Names2Channels.Clear();
    }

    private Dictionary<string, ApplicationChannel> m_Names2Channels = new Dictionary<string, ApplicationChannel>();
    private Dictionary<ApplicationChannel, string> m_Channels2Names = new Dictionary<ApplicationChannel, string>();
  }
}
