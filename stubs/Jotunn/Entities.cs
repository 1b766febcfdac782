// Stand-in for Jotunn's custom entities and their configs (Jotunn is not available here): written from this project's calls.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
    }
}

namespace Jotunn.Entities
{
    // A piece cloned from a vanilla one; PieceManager.AddPiece registers the prefab and puts it into
    // its piece table once ObjectDB is there.
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        internal string PieceTable { get; }

        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PieceTable = pieceConfig?.PieceTable;
            var source = PrefabManager.Instance.GetPrefab(baseName);
            if (source == null)
            {
                PrefabManager.Log.LogWarning($"Piece {name}: no prefab named {baseName} to copy");
                return;
            }
            PiecePrefab = PrefabManager.Instance.Clone(name, source);
            var piece = PiecePrefab.GetComponent<Piece>();
            if (piece == null || pieceConfig == null) return;
            if (pieceConfig.Name != null) piece.m_name = pieceConfig.Name;
            if (pieceConfig.Description != null) piece.m_description = pieceConfig.Description;
            if (!string.IsNullOrEmpty(pieceConfig.Category)) piece.m_category = PieceManager.Instance.GetPieceCategory(pieceConfig.Category);
        }
    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
        public virtual List<string> CommandOptionList() => new List<string>();
    }
}
