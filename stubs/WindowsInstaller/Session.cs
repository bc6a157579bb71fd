// Stands in for the Windows Installer automation (COM) type library WindowsInstaller: the Session
// object of an opened package, as far as costing goes: feature costs come from the File, Component
// and FeatureComponents tables.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace WindowsInstaller
{
    public class Session
    {
        #region Fields
        private readonly Database m_Database;
        /// <summary>Feature to its components; set by CostInitialize.</summary>
        private Dictionary<string, List<string>> m_FeatureComponents;
        /// <summary>Component to its files' cost in 512-byte units; set by FileCost.</summary>
        private Dictionary<string, int> m_ComponentCosts;
        /// <summary>Feature to its own components' cost; set by CostFinalize.</summary>
        private Dictionary<string, int> m_FeatureCosts;
        #endregion

        internal Session(Database database)
        {
            m_Database = database;
        }

        /// <summary>
        /// Runs one of the costing actions, each after the one before it: CostInitialize, FileCost,
        /// CostFinalize, then InstallValidate and InstallFinalize (which have nothing left to do here).
        /// </summary>
        public void DoAction(string Action)
        {
            switch (Action)
            {
                case "CostInitialize":
                    m_FeatureComponents = new Dictionary<string, List<string>>();
                    Rows("SELECT `Feature` FROM `Feature`", row => m_FeatureComponents[row[1]] = new List<string>());
                    Rows("SELECT `Feature_`, `Component_` FROM `FeatureComponents`", row => m_FeatureComponents[row[1]].Add(row[2]));
                    break;
                case "FileCost":
                    Require(m_FeatureComponents, "CostInitialize", Action);
                    m_ComponentCosts = new Dictionary<string, int>();
                    Rows("SELECT `Component` FROM `Component`", row => m_ComponentCosts[row[1]] = 0);
                    Rows("SELECT `Component_`, `FileSize` FROM `File`", row => m_ComponentCosts[row[1]] += (row.get_IntegerData(2) + 511) / 512);
                    break;
                case "CostFinalize":
                    Require(m_ComponentCosts, "FileCost", Action);
                    m_FeatureCosts = new Dictionary<string, int>();
                    foreach (KeyValuePair<string, List<string>> feature in m_FeatureComponents)
                    {
                        m_FeatureCosts[feature.Key] = feature.Value.ConvertAll(component => m_ComponentCosts[component]).Sum();
                    }
                    break;
                case "InstallValidate":
                case "InstallFinalize":
                    Require(m_FeatureCosts, "CostFinalize", Action);
                    break;
                default:
                    throw new COMException("Session.DoAction: \"" + Action + "\" is not a costing action.");
            }
        }

        /// <summary>
        /// Nothing here depends on it: the level selects features, and FeatureCost is asked for
        /// a given install state.
        /// </summary>
        public void SetInstallLevel(int Level)
        {
        }

        /// <summary>
        /// The cost of the feature's own components (self only) installed locally, in 512-byte units.
        /// </summary>
        public int get_FeatureCost(string Feature, MsiCostTree CostTree, MsiInstallState State)
        {
            int cost;
            Require(m_FeatureCosts, "CostFinalize", "FeatureCost");
            if (!m_FeatureCosts.TryGetValue(Feature, out cost))
            {
                throw new COMException("Session.FeatureCost: unknown feature \"" + Feature + "\".");
            }
            return cost;
        }

        private static void Require(object done, string before, string action)
        {
            if (null == done)
            {
                throw new COMException("Session: " + action + " needs " + before + " first.");
            }
        }

        private void Rows(string sql, Action<Record> row)
        {
            View view = m_Database.OpenView(sql);
            view.Execute(null);
            for (Record record = view.Fetch(); null != record; record = view.Fetch())
            {
                row(record);
            }
            view.Close();
        }
    }
}
