namespace SmartInput.App.Services;

/// <summary>
/// Anchoring and paragraph knowledge of the text before the caret, built from what the author typed.
/// </summary>
internal sealed partial class KeyTokenBuffer
{
   /// <summary>
   /// Set only by an injected boundary on empty known text or by a reset to a known start. It is
   /// dropped once text slides off the left edge, because the character it vouched for is gone.
   /// </summary>
   private bool _knownTextAnchored;
   /// <summary>
   /// Whether the known text was placed flush against a paragraph start.
   /// </summary>
   internal bool KnownTextStartsParagraph => _knownTextStartsParagraph;

   private bool _knownTextStartsParagraph;
   /// <summary>
   /// Whether the known text holds a right-to-left mark directly followed by a right-to-left embedding.
   /// </summary>
   public bool KnownTextHoldsParagraphMark =>
      _knownText.ToString().Contains('\u200F' + "\u202B", StringComparison.Ordinal);
   /// <summary>
   /// Caret offset at the last language context reset. Unwinding the caret below it means the
   /// context is no longer fully covered.
   /// </summary>
   private long _contextStartOffset;
   /// <summary>
   /// Exclusive bound: characters at offsets below this are unproven. Example: caret at 10 when
   /// marked, so offsets 0 to 9 are unfaithful.
   /// </summary>
   private long _unfaithfulThrough;
   /// <summary>
   /// Token flags captured when an injected boundary anchored empty known text. They are used to
   /// resume a word that begins at the known start.
   /// </summary>
   private AnchorContext? _anchorContext;
   internal bool KnownTextCoversContext => _knownTextCoversContext;
   /// <summary>
   /// Marks the language context as freshly written: from here on the known text covers it until
   /// text is unwound past its start or cleared.
   /// </summary>
   public void NoteLanguageContextReset()
   {
      _knownTextCoversContext = true;
      _contextStartOffset = _caretOffset;
   }

   /// <summary>
   /// Whether the known text holds a character other than a direction control typed since the
   /// language context was last reset.
   /// </summary>
   internal bool HoldsTextTypedSinceContextReset()
   {
      if (!_knownTextCoversContext || _caretOffset <= _contextStartOffset)
      {
         return false;
      }

      // The known text's first character sits at offset caret minus length. Example: caret 20,
      // length 8 and context start 15 give index 3. A negative index means the context start fell
      // off the left edge, so the scan starts at 0.
      var typedStart = _contextStartOffset - (_caretOffset - _knownText.Length);
      for (var i = Math.Max(0, (int)typedStart); i < _knownText.Length; i++)
      {
         if (!SmartInput.Windows.Input.BidiControlCharacters.IsDirectionControl(_knownText[i]))
         {
            return true;
         }
      }

      return false;
   }

   /// <summary>
   /// Gets the known text of the paragraph the caret is in, when its start is known: after the last
   /// known line break, or the whole known text when it starts a paragraph.
   /// </summary>
   public bool TryGetKnownParagraphText(out string paragraphText)
   {
      var known = _knownText.ToString();
      // Only a newline ends a paragraph here; tabs and spaces do not.
      var newline = known.LastIndexOf('\n');
      if (newline >= 0)
      {
         paragraphText = known[(newline + 1)..];
      }
      else if (_knownTextStartsParagraph)
      {
         paragraphText = known;
      }
      else
      {
         paragraphText = string.Empty;
         return false;
      }

      // An unfaithful character lying inside the paragraph makes the paragraph text unprovable.
      if (_caretOffset - paragraphText.Length < _unfaithfulThrough)
      {
         paragraphText = string.Empty;
         return false;
      }

      return true;
   }

   /// <summary>
   /// Marks every character typed so far as unproven: nothing in front of the caret can be assumed faithful.
   /// </summary>
   public void MarkKnownTextUnfaithful()
      => _unfaithfulThrough = Math.Max(_unfaithfulThrough, _caretOffset);

   /// <summary>
   /// The longest faithful suffix of the known text, with <paramref name="startsAtWordBoundary"/> set
   /// when it begins at known-safe text — a paragraph boundary or an anchored caret — so its first
   /// word cannot be cut off mid-way.
   /// </summary>
   internal string FaithfulKnownTextBeforeCaret(out bool startsAtWordBoundary)
   {
      var known = _knownText.ToString();
      // Index of the first faithful character. Example: caret 40, length 10 and unfaithful through
      // 34 give 4, so the last 6 characters come back. A cut at or past the length gives an empty
      // string.
      var cut = _unfaithfulThrough - (_caretOffset - known.Length);
      if (cut <= 0)
      {
         startsAtWordBoundary = _knownTextAnchored || _knownTextStartsParagraph;
         return known;
      }

      // A cut suffix may begin mid-word.
      startsAtWordBoundary = false;
      return cut < known.Length ? known[(int)cut..] : string.Empty;
   }

   /// <summary>
   /// Forgets the claim that the known text begins a paragraph.
   /// </summary>
   public void ForgetParagraphStart()
   {
      _knownTextStartsParagraph = false;

      // The character at the caret counts as unfaithful as well.
      _unfaithfulThrough = Math.Max(_unfaithfulThrough, _caretOffset + 1);
   }

   /// <summary>
   /// Records that the caret is at the start of an empty paragraph, when nothing is known or typed yet.
   /// </summary>
   public void NoteParagraphStart()
   {
      // With text already known, the paragraph start would lie at the caret rather than at the
      // known text's start, so the claim is made only when both are empty.
      if (_knownText.Length == 0 && _currentToken.Count == 0)
      {
         _knownTextStartsParagraph = true;
      }
   }

   /// Whether a token typed right now would start a sentence. The current token's flag is what
   /// its commit records, so converting a token that already holds strokes must answer from here,
   /// not from the next token's pending flag.
   internal bool StartKnownNow => _currentToken.Count > 0 ? _currentTokenStartKnown : _nextTokenStartKnown;
   internal int KnownTextLength => _knownText.Length;
   internal bool NextTokenStartKnown => _nextTokenStartKnown;

   /// <summary>
   /// Whether paragraph direction marks count as word boundaries.
   /// </summary>
   public bool DirectionMarksAreWordBoundary { get; set; }

   /// <summary>
   /// Where the trailing mark run of a known slice begins, or the slice end when marks are not
   /// boundaries.
   /// </summary>
   private int MarkRunStart(string known, int end) => DirectionMarksAreWordBoundary
      ? Core.Text.ParagraphDirectionPolicy.StartOfTrailingMarkRun(known.AsSpan(0, end))
      : end;

   private readonly record struct AnchorContext(
      bool StartsSentence,
      bool HasLeadingSpace,
      int LeadingSpaceCount,
      string PrecedingText);
}
