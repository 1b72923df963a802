/*
 * Tracks what the author types before the caret as keystrokes grouped into word tokens, alongside
 * up to 128 characters of known text that mirror the host text just before the caret. OnKeyDown
 * drives most of the state: renderable keys add strokes to the current token and their shown
 * characters to the known text, Space, Tab and Return commit the token and carry sentence, spacing
 * and preceding-word facts into the pending next-token fields, and Backspace unwinds both,
 * rebuilding the word before the caret as a token when it can. Conversions report back through
 * MarkConverted and RecordCommittedToken, which keep the offsets of converted words so that
 * TryGetTokenEndingAtCaret and Reopen can later restore a word's raw strokes. Offsets count from
 * the last clearing of the known text, so every clear also drops committed tokens and stroke
 * provenance.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using SmartInput.Core.Keyboard;
using SmartInput.Windows.Input;

namespace SmartInput.App.Services;

internal sealed partial class KeyTokenBuffer
{
   /// <summary>
   /// Strokes of the word being typed, empty between words; past KnownTextLimit strokes the oldest
   /// is dropped.
   /// </summary>
   private readonly List<BufferedKeyStroke> _currentToken = [];
   /// <summary>
   /// Snapshot of the last committed token; emptied by conversion, Reset and tail replacement.
   /// </summary>
   private BufferedToken _previousToken = BufferedToken.Empty;
   /// <summary>
   /// The _next* fields describe the token the next renderable key will start; they are copied into
   /// the _currentToken* fields when a token's first stroke arrives, and copied back when Backspace
   /// empties the token, so retyping a deleted word sees the same context.
   /// </summary>
   private bool _nextTokenStartsSentence = true;
   private bool _currentTokenStartsSentence;
   private bool _currentTokenHasLeadingSpace;
   private int _currentTokenLeadingSpaceCount;
   private bool _nextTokenHasLeadingSpace;
   private int _nextTokenLeadingSpaceCount;
   private bool _currentTokenStartKnown;
   /// <summary>
   /// Starts true because an empty buffer counts as a known word start.
   /// </summary>
   private bool _nextTokenStartKnown = true;
   private string _currentTokenPrecedingText = string.Empty;
   private string _nextTokenPrecedingText = string.Empty;
   private readonly StringBuilder _knownText = new();
   // No count cap: entries are trimmed by offset to the characters still held in the known text.
   private readonly List<(long Offset, BufferedKeyStroke Stroke)> _strokeProvenance = new();
   /// <summary>
   /// Caps both the known text length and the current token's stroke count.
   /// </summary>
   private const int KnownTextLimit = 128;
   /// Offset of the caret, counted in characters since the known text was last cleared.
   private long _caretOffset;
   /// <summary>
   /// Converted tokens that can be reopened, oldest first, at most CommittedTokenLimit; their
   /// offsets use the same count as _caretOffset.
   /// </summary>
   private readonly List<CommittedToken> _committedTokens = [];
   /// <summary>
   /// Incremented before use, so the first committed id is 1; it is never reset.
   /// </summary>
   private long _nextTokenId;

   private const int CommittedTokenLimit = 16;

   /// Whether the known text still holds everything typed since the language context was last reset.
   private bool _knownTextCoversContext = true;

   /// <summary>
   /// Set by conversions and injected boundaries, cleared by any key, Reset, Reopen and injected
   /// text.
   /// </summary>
   public bool NothingTypedSinceConversion { get; private set; }
   /// The number of recorded keyboard-produced strokes in the known text.
   internal int ProvenanceCount => _strokeProvenance.Count;

   /// <summary>
   /// Raised by key handling, conversion, reset, reopen, successful tail replacement and injection
   /// calls, so a caller comparing two readings can tell whether any of these ran in between.
   /// </summary>
   public int Version { get; private set; }

   internal string KnownTextBeforeCaret => _knownText.ToString();

   /// <summary>
   /// Whether the caret was proven to rest at the start of the known characters.
   /// </summary>
   internal bool KnownTextAnchored => _knownTextAnchored;

   /// <summary>
   /// Backspace, boundary keys, keys the renderer maps to a stroke, and all other keys take
   /// separate paths, and each call runs exactly one of them.
   /// </summary>
   public void OnKeyDown(int virtualKey, bool shiftDown, char emittedCharacter = '\0')
   {
      NothingTypedSinceConversion = false;
      Version++;
      if (virtualKey == WindowsVirtualKeys.VkBack)
      {
         // The known text loses its last character first, so the resume check below sees the text
         // as it is after the deletion.
         RemoveLastKnownCharacter();
         if (_currentToken.Count > 0)
         {
            _currentToken.RemoveAt(_currentToken.Count - 1);
            if (_currentToken.Count == 0)
            {
               // The token is now empty, so its opening context goes back to the pending fields
               // for the next keystroke.
               _nextTokenStartsSentence = _currentTokenStartsSentence;
               _nextTokenHasLeadingSpace = _currentTokenHasLeadingSpace;
               _nextTokenLeadingSpaceCount = _currentTokenLeadingSpaceCount;
               _nextTokenStartKnown = _currentTokenStartKnown;
               _nextTokenPrecedingText = _currentTokenPrecedingText;
            }
         }
         else
         {
            // With no current token, the deletion reached into text typed earlier.
            var afterDeletion = _knownText.ToString();
            // If the remaining text ends in a word that can be rebuilt as strokes, that word
            // becomes the current token again and the pending fields are left alone.
            if (TryResumeWordBeforeCaret(afterDeletion))
            {
               return;
            }

            // Otherwise the next token starts after the remaining text, before any trailing
            // direction marks when those count as boundaries; the start is known when whitespace
            // precedes that point, and with nothing before it only when the text is all marks and
            // anchored. "ab " gives 3, a space before it, and preceding text "ab"; empty text
            // gives an unknown start.
            var deletedWordPrefix = MarkRunStart(afterDeletion, afterDeletion.Length);
            _nextTokenStartKnown = deletedWordPrefix > 0
               ? char.IsWhiteSpace(afterDeletion[deletedWordPrefix - 1])
               : deletedWordPrefix < afterDeletion.Length && _knownTextAnchored;
            _nextTokenPrecedingText = _nextTokenStartKnown
               ? LastWord(afterDeletion[..deletedWordPrefix])
               : string.Empty;
         }

         return;
      }

      if (IsBoundaryKey(virtualKey))
      {
         // The boundary character enters the known text whether or not a token is pending.
         AppendKnown(BoundaryText(virtualKey));
         var hadStrokes = _currentToken.Count > 0;
         CommitCurrentToken();
         // Return always starts a new sentence; Space and Tab keep whatever CommitCurrentToken
         // derived from the token's last character.
         if (virtualKey == WindowsVirtualKeys.VkReturn)
         {
            _nextTokenStartsSentence = true;
         }
         _nextTokenHasLeadingSpace = virtualKey == WindowsVirtualKeys.VkSpace;
         // A space right after a token counts as one, and each further space with no strokes in
         // between adds one: "hi" then two spaces gives 1, then 2. Tab and Return reset the count
         // to 0.
         _nextTokenLeadingSpaceCount = virtualKey == WindowsVirtualKeys.VkSpace
            ? hadStrokes ? 1 : _nextTokenLeadingSpaceCount + 1
            : 0;
         // Any boundary key leaves the next token at a known word start.
         _nextTokenStartKnown = true;
         return;
      }

      // Only keys the US English renderer maps to a stroke join the token; the character the host
      // actually produced is stored on the stroke.
      if (EnglishUsKeyRenderer.TryCreateStroke(virtualKey, shiftDown, out var stroke))
      {
         stroke = stroke with { EmittedCharacter = emittedCharacter };
         // On a token's first stroke the pending context moves into the current token and the
         // pending sentence and spacing fields return to defaults, while the pending start-known
         // flag and preceding text keep their values.
         if (_currentToken.Count == 0)
         {
            _currentTokenStartsSentence = _nextTokenStartsSentence;
            _currentTokenHasLeadingSpace = _nextTokenHasLeadingSpace;
            _currentTokenLeadingSpaceCount = _nextTokenLeadingSpaceCount;
            _currentTokenStartKnown = _nextTokenStartKnown;
            _currentTokenPrecedingText = _nextTokenPrecedingText;
            _nextTokenStartsSentence = false;
            _nextTokenHasLeadingSpace = false;
            _nextTokenLeadingSpaceCount = 0;
         }
         _currentToken.Add(stroke);
         // The offset is taken before appending, so the provenance entry points at the character
         // this stroke produced.
         var strokeOffset = _caretOffset;
         AppendKnown(stroke.ShownCharacter.ToString());
         _strokeProvenance.Add((strokeOffset, stroke));
         TrimProvenance();
         // Once the oldest stroke is dropped, the token's start, sentence start and preceding word
         // can no longer be claimed.
         if (_currentToken.Count > KnownTextLimit)
         {
            _currentToken.RemoveAt(0);
            _currentTokenStartsSentence = false;
            _currentTokenStartKnown = false;
            _currentTokenPrecedingText = string.Empty;
         }
      }
      else
      {
         // A key that is neither a boundary nor renderable makes the text before the caret
         // unknown: known text, committed tokens and provenance are cleared, and the next token's
         // start is unknown.
         ClearKnownText();
         CommitCurrentToken();
         _nextTokenStartKnown = false;
         _nextTokenPrecedingText = string.Empty;
      }
   }

   /// <summary>
   /// The strokes are copied into a new array, so later keystrokes do not change a token already
   /// handed out.
   /// </summary>
   public BufferedToken GetCurrentToken() => new(
      _currentToken.ToArray(),
      _currentTokenStartsSentence,
      _currentTokenHasLeadingSpace,
      _currentTokenLeadingSpaceCount,
      _currentTokenStartKnown,
      _currentTokenPrecedingText);

   public BufferedToken GetPreviousToken() => _previousToken;

   public bool HasCurrentToken => _currentToken.Count > 0;

   /// <summary>
   /// The current token while it has strokes, otherwise the last committed one.
   /// </summary>
   public BufferedToken GetMostRecentToken() => _currentToken.Count > 0 ? GetCurrentToken() : _previousToken;

   /// <summary>
   /// Spaces typed after the most recent token, taken from the pending leading-space count; empty
   /// while a token is in progress.
   /// </summary>
   public string GetTrailingTextForMostRecentToken()
      => _currentToken.Count == 0 && _nextTokenLeadingSpaceCount > 0
         ? new string(' ', _nextTokenLeadingSpaceCount)
         : string.Empty;

   /// <summary>
   /// Without a replaced length, or with empty displayed text, the known text is cleared. Otherwise
   /// the last replacedLength characters give way to the displayed text, unless that is more than
   /// is known, in which case the known text is cleared and then holds only the displayed text.
   /// Known "see teh" with replacedLength 3 and "the" leaves "see the".
   /// </summary>
   public void MarkConverted(bool endsSentence = false, string displayedText = "", int? replacedLength = null)
   {
      Version++;
      if (replacedLength is null || displayedText.Length == 0)
      {
         ClearKnownText();
      }
      else
      {
         if (replacedLength.Value > _knownText.Length)
         {
            ClearKnownText();
         }
         else
         {
            RemoveKnownEnd(replacedLength.Value);
         }

         AppendKnown(displayedText);
      }

      // The converted text without trailing whitespace precedes the next token, which starts at a
      // known boundary and starts a sentence only when endsSentence is set.
      _nextTokenPrecedingText = displayedText.TrimEnd();
      NothingTypedSinceConversion = true;
      _currentToken.Clear();
      _previousToken = BufferedToken.Empty;
      _nextTokenStartsSentence = endsSentence;
      _nextTokenHasLeadingSpace = false;
      _nextTokenLeadingSpaceCount = 0;
      _nextTokenStartKnown = true;
   }

   /// <summary>
   /// Remembers a word boundary that was injected rather than typed, so the next token starts
   /// after it.
   /// </summary>
   public void RememberInjectedBoundary(int virtualKey)
   {
      // Sets the pending context as a typed boundary would, except that Space always counts as
      // exactly one leading space; current strokes and the previous token are untouched.
      Version++;
      NothingTypedSinceConversion = true;
      _nextTokenStartsSentence = virtualKey == WindowsVirtualKeys.VkReturn;
      _nextTokenHasLeadingSpace = virtualKey == WindowsVirtualKeys.VkSpace;
      _nextTokenLeadingSpaceCount = virtualKey == WindowsVirtualKeys.VkSpace ? 1 : 0;
      _nextTokenStartKnown = true;
      // Only with no known text does the boundary become an anchor, and the pending context is
      // saved so that resuming the first word after a Backspace can restore it.
      if (_knownText.Length == 0)
      {
         // The splitter right after injected text is the word's true left edge: everything typed
         // afterwards is verifiably fresh, whatever kind of splitter it is.
         _knownTextAnchored = true;
         _anchorContext = new AnchorContext(
            _nextTokenStartsSentence,
            _nextTokenHasLeadingSpace,
            _nextTokenLeadingSpaceCount,
            _nextTokenPrecedingText);
         // A Return makes the anchor a paragraph start; any other boundary clears that claim.
         _knownTextStartsParagraph = virtualKey == WindowsVirtualKeys.VkReturn;
      }
   }

   /// <summary>
   /// Drops all text knowledge and any pending token; the next token's start counts as known only
   /// when caretMoved is false and no strokes were pending.
   /// </summary>
   public void Reset(bool caretMoved = true)
   {
      Version++;
      ClearKnownText();
      NothingTypedSinceConversion = false;
      var hadStrokes = _currentToken.Count > 0;
      _currentToken.Clear();
      _previousToken = BufferedToken.Empty;
      _currentTokenStartsSentence = false;
      _currentTokenHasLeadingSpace = false;
      _currentTokenLeadingSpaceCount = 0;
      _nextTokenStartsSentence = true;
      _nextTokenHasLeadingSpace = false;
      _nextTokenLeadingSpaceCount = 0;
      _currentTokenStartKnown = false;
      _nextTokenStartKnown = !caretMoved && !hadStrokes;
      _knownTextAnchored = false;
      _currentTokenPrecedingText = string.Empty;
      _nextTokenPrecedingText = string.Empty;
   }

   internal IReadOnlyList<CommittedToken> CommittedTokens => _committedTokens;

   /// <summary>
   /// Records a converted token whose displayed text and boundary sit right before the caret, so
   /// it can be reopened later.
   /// </summary>
   public CommittedToken? RecordCommittedToken(
      BufferedToken rawToken,
      string rawText,
      string displayText,
      string boundaryText,
      string route,
      string targetLayoutId,
      long targetIdentity,
      long targetEpoch = 0)
   {
      // Recording needs a non-empty token and display text and known text ending with the display
      // text followed by the boundary; otherwise null is returned and nothing is stored.
      if (rawToken.Count == 0
         || displayText.Length == 0
         || _knownText.Length < displayText.Length + boundaryText.Length
         || !KnownTextEndsWith(displayText + boundaryText))
      {
         return null;
      }

      // The boundary sits between the token and the caret: with caret offset 20, display "hello"
      // and boundary " ", the token spans offsets 14 to 19.
      var endOffset = _caretOffset - boundaryText.Length;
      var committed = new CommittedToken(
         ++_nextTokenId,
         rawToken,
         rawText,
         displayText,
         endOffset - displayText.Length,
         endOffset,
         route,
         targetLayoutId,
         targetIdentity,
         DateTime.UtcNow)
      {
         TargetEpoch = targetEpoch
      };
      _committedTokens.Add(committed);
      // Only the 16 most recent tokens are kept; the oldest is evicted first.
      if (_committedTokens.Count > CommittedTokenLimit)
      {
         _committedTokens.RemoveAt(0);
      }

      return committed;
   }

   public bool TryGetTokenEndingAtCaret([NotNullWhen(true)] out CommittedToken? token)
   {
      token = null;
      // Only with no pending strokes, and only the newest committed token qualifies: it must end
      // exactly at the caret and the known text must still end with its displayed text.
      if (_committedTokens.Count == 0 || _currentToken.Count > 0)
      {
         return false;
      }

      var last = _committedTokens[^1];
      if (last.EndOffset != _caretOffset || !KnownTextEndsWith(last.DisplayText))
      {
         return false;
      }

      token = last;
      return true;
   }

   public void Reopen(CommittedToken token)
   {
      Version++;
      NothingTypedSinceConversion = false;
      // Removing the displayed text moves the caret to the token's start, and since a recorded
      // token has non-empty display text this drops the token itself and any token ending past
      // that point from the committed list; the raw text then takes its place.
      RemoveKnownEnd(token.DisplayText.Length);
      AppendKnown(token.RawText);
      _currentToken.Clear();
      // The raw strokes and opening context become the current token again, so further typing or
      // conversion continues that word.
      _currentToken.AddRange(token.RawToken.Strokes);
      _currentTokenStartsSentence = token.RawToken.StartsSentence;
      _currentTokenHasLeadingSpace = token.RawToken.HasLeadingSpace;
      _currentTokenLeadingSpaceCount = token.RawToken.LeadingSpaceCount;
      _currentTokenStartKnown = token.RawToken.StartKnown;
      _currentTokenPrecedingText = token.RawToken.PrecedingText;
   }

   /// <summary>
   /// Compares the tail character by character; an empty text always matches.
   /// </summary>
   private bool KnownTextEndsWith(string text)
   {
      if (text.Length > _knownText.Length)
      {
         return false;
      }

      var start = _knownText.Length - text.Length;
      for (var i = 0; i < text.Length; i++)
      {
         if (_knownText[start + i] != text[i])
         {
            return false;
         }
      }

      return true;
   }

   /// <summary>
   /// Offsets restart at zero, so committed tokens and provenance, which used the old count, go
   /// too; context coverage, the anchor, its context and the paragraph claim are all lost.
   /// </summary>
   private void ClearKnownText()
   {
      _knownText.Clear();
      _knownTextCoversContext = false;
      _anchorContext = null;
      _knownTextAnchored = false;
      _knownTextStartsParagraph = false;
      _unfaithfulThrough = 0;
      _caretOffset = 0;
      _committedTokens.Clear();
      _strokeProvenance.Clear();
   }

   public bool ReplaceKnownTail(string source, string replacement)
   {
      // Replacement happens only between tokens and only when the known text ends with source.
      if (source.Length == 0
         || replacement.Length == 0
         || _currentToken.Count > 0
         || !KnownTextEndsWith(source))
      {
         return false;
      }

      var replacementStart = _knownText.Length - source.Length;
      var known = _knownText.ToString();
      // The source must begin a word: the character before it, skipping a trailing run of
      // direction marks when they count as boundaries, must be whitespace, and when only such
      // marks lie between the source and the start of the known text the buffer must be anchored.
      var wordStart = MarkRunStart(known, replacementStart);
      if (wordStart > 0
         ? !char.IsWhiteSpace(known[wordStart - 1])
         : wordStart != replacementStart && !_knownTextAnchored)
      {
         return false;
      }

      Version++;
      RemoveKnownEnd(source.Length);
      AppendKnown(replacement);
      // The replaced word no longer serves as the previous token; the replacement's last word
      // precedes the next token.
      _previousToken = BufferedToken.Empty;
      _nextTokenPrecedingText = LastWord(replacement);
      return true;
   }

   public static bool IsBoundaryKey(int virtualKey)
      => virtualKey
         is WindowsVirtualKeys.VkTab
         or WindowsVirtualKeys.VkReturn
         or WindowsVirtualKeys.VkSpace;

   /// True when the last known character is a Persian letter.
   public bool KnownTextEndsWithPersianLetter
      => _knownText.Length > 0 && IsPersianLetter(_knownText[^1]);

   /// <summary>
   /// Credits text injected into the host before the caret as known context.
   /// </summary>
   public void RecordInjectedText(string text)
   {
      // Extends the known text like typing does but adds no strokes or provenance, so resuming a
      // word over it falls back to rendering its characters.
      Version++;
      NothingTypedSinceConversion = false;
      AppendKnown(text);
   }

   private bool TryResumeWordBeforeCaret(string known)
   {
      // A word is resumed only when the text ends in non-whitespace, and that word must begin
      // after whitespace or at the start of anchored known text.
      if (known.Length == 0 || char.IsWhiteSpace(known[^1]))
      {
         return false;
      }
      var wordStart = known.Length;
      while (wordStart > 0 && !char.IsWhiteSpace(known[wordStart - 1]))
      {
         wordStart--;
      }
      if (wordStart == 0 && !_knownTextAnchored)
      {
         return false;
      }

      // Leading direction marks stay out of the token when they count as boundaries; a word made
      // only of marks is not resumed.
      var activeStart = wordStart;
      if (DirectionMarksAreWordBoundary)
      {
         while (activeStart < known.Length && Core.Text.ParagraphDirectionPolicy.IsDirectionMark(known[activeStart]))
         {
            activeStart++;
         }

         if (activeStart == known.Length)
         {
            return false;
         }
      }

      // Every character must map to a stroke; if any fails, false is returned and the token is
      // left unchanged.
      var resumed = new List<BufferedKeyStroke>(known.Length - activeStart);
      for (var i = activeStart; i < known.Length; i++)
      {
         if (!TryStrokeForKnownCharacter(known, i, out var stroke))
         {
            return false;
         }

         resumed.Add(stroke);
      }

      // A word reaching the anchored start takes its opening context from the anchor when one was
      // saved.
      if (wordStart == 0 && _anchorContext is { } context)
      {
         _currentToken.Clear();
         _currentToken.AddRange(resumed);
         _currentTokenStartsSentence = context.StartsSentence;
         _currentTokenHasLeadingSpace = context.HasLeadingSpace;
         _currentTokenLeadingSpaceCount = context.LeadingSpaceCount;
         _currentTokenStartKnown = true;
         _currentTokenPrecedingText = context.PrecedingText;
         return true;
      }

      // Otherwise the context is read from the text: spaces right before the word give the leading
      // count and the character before them decides the sentence start. For "Hi. yo" the word
      // starts at 4, one space precedes it, the character before is '.', so the token starts a
      // sentence with preceding text "Hi.".
      var leadingSpaceCount = 0;
      for (var i = wordStart - 1; i >= 0 && known[i] == ' '; i--)
      {
         leadingSpaceCount++;
      }

      var boundaryIndex = wordStart - leadingSpaceCount - 1;
      _currentToken.Clear();
      _currentToken.AddRange(resumed);
      // Only ' ' counts toward leading spaces, so in "a\tyo" the count is 0, the tab becomes the
      // boundary character, and the token does not start a sentence.
      _currentTokenStartsSentence = boundaryIndex < 0 || known[boundaryIndex] is '\n' or '!' or '.' or '?' or '؟';
      _currentTokenHasLeadingSpace = leadingSpaceCount > 0;
      _currentTokenLeadingSpaceCount = leadingSpaceCount;
      _currentTokenStartKnown = true;
      _currentTokenPrecedingText = LastWord(known[..wordStart]);
      return true;
   }

   private bool TryStrokeForKnownCharacter(string known, int index, out BufferedKeyStroke stroke)
   {
      // The character's offset is the caret offset less its distance from the end. The first
      // provenance record at that offset decides: it is used when it still shows the same
      // character, and otherwise the word cannot be resumed; without a record the character is
      // rendered as a fresh US English stroke.
      var characterOffset = _caretOffset - known.Length + index;
      foreach (var entry in _strokeProvenance)
      {
         if (entry.Offset != characterOffset)
         {
            continue;
         }

         stroke = entry.Stroke;
         return stroke.ShownCharacter == known[index];
      }

      return EnglishUsKeyRenderer.TryCreateStroke(known[index], out stroke);
   }

   /// <summary>Discards provenance for characters that fell off the start of the known text.</summary>
   private void TrimProvenance()
   {
      // The offset of the oldest character still in the known text.
      var first = _caretOffset - _knownText.Length;
      _strokeProvenance.RemoveAll(entry => entry.Offset < first);
   }

   /// <summary>
   /// Letters in the Arabic Unicode block, which holds the Persian letters; the letter check
   /// excludes that block's digits and punctuation.
   /// </summary>
   private static bool IsPersianLetter(char character)
      => character is >= '\u0600' and <= '\u06FF' && char.IsLetter(character);

   /// <summary>
   /// Unlike Reset, keeps the pending token and next-token context and drops only text knowledge.
   /// </summary>
   public void ForgetKnownText()
   {
      ClearKnownText();
      Version++;
   }

   /// <summary>
   /// Return, and any key other than Tab or Space, maps to a line break.
   /// </summary>
   internal static string BoundaryText(int virtualKey)
      => virtualKey switch
      {
         WindowsVirtualKeys.VkTab => "\t",
         WindowsVirtualKeys.VkSpace => " ",
         _ => "\n"
      };

   /// <summary>
   /// The caret offset grows with every appended character even when old ones are dropped, so
   /// offsets recorded earlier stay comparable.
   /// </summary>
   private void AppendKnown(string text)
   {
      _knownText.Append(text);
      _caretOffset += text.Length;
      if (_knownText.Length > KnownTextLimit)
      {
         _knownText.Remove(0, _knownText.Length - KnownTextLimit);
         // The known text no longer starts where the anchor was proven.
         _knownTextAnchored = false;
         // Characters sliding off the left edge act like deletions: those older than the context
         // may no longer hold the whole of it.
         if (_caretOffset - _knownText.Length > _contextStartOffset)
         {
            _knownTextCoversContext = false;
         }
         // The paragraph-start claim described where the caret rested and must not survive text
         // falling off the left edge.
         _knownTextStartsParagraph = false;
         _anchorContext = null;
         TrimProvenance();
      }
   }

   /// <summary>
   /// With no known text left, Backspace removes unseen text, so the paragraph start and context
   /// coverage can no longer be claimed; an anchor with saved context is dropped, while one set
   /// without context is kept.
   /// </summary>
   private void RemoveLastKnownCharacter()
   {
      if (_knownText.Length > 0)
      {
         RemoveKnownEnd(1);
         return;
      }

      _knownTextStartsParagraph = false;
      _knownTextCoversContext = false;
      if (_anchorContext is not null)
      {
         _knownTextAnchored = false;
         _anchorContext = null;
      }
   }

   /// <summary>
   /// Removes the last <paramref name="count"/> known characters and settles every record that
   /// described text now gone: the offset counter follows the caret, and committed tokens that
   /// ended beyond it cannot be reopened any more.
   /// </summary>
   private void RemoveKnownEnd(int count)
   {
      // Counts beyond the known length are clamped, so the caret offset never drops below the
      // start of the known text.
      count = Math.Min(count, _knownText.Length);
      _knownText.Length -= count;
      _caretOffset -= count;
      if (_caretOffset < _contextStartOffset)
      {
         _knownTextCoversContext = false;
      }
      // Tokens ending past the new caret have lost characters, and provenance at or past it
      // belongs to deleted characters.
      _committedTokens.RemoveAll(token => token.EndOffset > _caretOffset);
      _strokeProvenance.RemoveAll(entry => entry.Offset >= _caretOffset);
   }

   /// <summary>
   /// Discards all knowledge and records that the caret rests at a known start, so the next
   /// token starts a sentence at a known boundary.
   /// </summary>
   /// <param name="paragraphStart">
   /// Whether that start is a paragraph's.
   /// </param>
   public void ResetToKnownStart(bool paragraphStart = false)
   {
      // Reset clears the anchor and pending start flags, so the known-start facts must be set
      // after it.
      Reset(caretMoved: true);
      _nextTokenStartKnown = true;
      _knownTextAnchored = true;
      _knownTextStartsParagraph = paragraphStart;
      _nextTokenStartsSentence = true;
   }

   /// <summary>
   /// Skips trailing whitespace, then takes the non-whitespace run before it: "ab cd  " gives "cd",
   /// and empty or all-whitespace text gives an empty string.
   /// </summary>
   private static string LastWord(string text)
   {
      var end = text.Length;
      while (end > 0 && char.IsWhiteSpace(text[end - 1]))
      {
         end--;
      }

      var start = end;
      while (start > 0 && !char.IsWhiteSpace(text[start - 1]))
      {
         start--;
      }

      return text[start..end];
   }

   private void CommitCurrentToken()
   {
      // With no strokes nothing changes, so a boundary typed between words keeps the pending
      // preceding text and flags.
      if (_currentToken.Count == 0)
      {
         return;
      }

      // The snapshot is taken before clearing; the token's shown characters then become the word
      // that precedes the next token.
      _previousToken = GetCurrentToken();
      _nextTokenPrecedingText = new string(_currentToken.Select(stroke => stroke.ShownCharacter).ToArray());
      // Sentence-ending punctuation is judged by the last stroke's source character, not the
      // character shown.
      switch (_currentToken[^1].SourceCharacter)
      {
         case '.':
         case '!':
         case '?':
            _nextTokenStartsSentence = true;
            break;
      }
      _currentToken.Clear();
      _currentTokenStartsSentence = false;
      _currentTokenHasLeadingSpace = false;
      _currentTokenLeadingSpaceCount = 0;
      _currentTokenStartKnown = false;
   }
}
