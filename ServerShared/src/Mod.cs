/*
 * Builds a mod description from cluster configuration, reading only the first Mod entry and
 * turning each of its client bundle entries into a ClientBundle. It returns null when the config
 * has no Mod entries, so callers must check the result before use.
 */
using System;
using System.Collections.Generic;

using CoreUtil.Messaging;
using CoreUtil.ShardEngineMath;
using CoreUtil.XML.ClusterConfig;

namespace ServerShared
{
    public class Mod
    {
        public string Name { get; set; }

        public List<ClientBundle> Bundles { get; set; }

        public static Mod CreateFromConfig(ClusterConfig _config)
        {
            if (_config.Mod != null && _config.Mod.Length > 0)
            {
                // Name becomes null when the first entry's name is empty, and Bundles always
                // starts as an empty list, so it is non-null even when no bundle entries exist.
                Mod toReturn = new Mod
                {
                    Name = _config.Mod != null && _config.Mod.Length > 0 && !string.IsNullOrEmpty(_config.Mod[0].Name) ? _config.Mod[0].Name : null,
                    Bundles = new List<ClientBundle>()
                };

                if(_config.Mod[0].ClientBundle != null && _config.Mod[0].ClientBundle.Length > 0)
                {
                    foreach (ClusterConfigModClientBundle bundle in _config.Mod[0].ClientBundle)
                    {
                        // Empty strings map to null, while a non-empty Type must exactly match a
                        // ModType name, otherwise Enum.Parse throws and the whole call fails.
                        toReturn.Bundles.Add(
                            new ClientBundle
                            {
                                Type = (!string.IsNullOrEmpty(bundle.Type) ? (ModType?)Enum.Parse(typeof(ModType), bundle.Type) : null),
                                Name = (!string.IsNullOrEmpty(bundle.Name) ? bundle.Name : null),
                                Path = (!string.IsNullOrEmpty(bundle.Value) ? bundle.Value : null)
                            }
                        );
                    }
                }
                return toReturn;
            }
            else
            {
                return null;
            }
        }
    }

    public class ClientBundle
    {
        public ModType? Type { get; set; }

        public string Name { get; set; }

        public string Path { get; set; }
    }
}
