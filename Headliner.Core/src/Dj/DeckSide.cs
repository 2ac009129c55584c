namespace Headliner.Core.Dj;

/// <summary>Which of the two DJ decks.</summary>
public enum DeckSide { A, B }
