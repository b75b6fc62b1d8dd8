// Stand-in for Jotunn's PieceManager (Jotunn.Managers): hands out new hammer tab categories after the game's own.
using System.Collections.Generic;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        private readonly Dictionary<string, Piece.PieceCategory> _categories = new Dictionary<string, Piece.PieceCategory>();

        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (!_categories.TryGetValue(name, out Piece.PieceCategory category))
            {
                category = Piece.PieceCategory.Max + _categories.Count;
                _categories[name] = category;
            }
            return category;
        }
    }
}
