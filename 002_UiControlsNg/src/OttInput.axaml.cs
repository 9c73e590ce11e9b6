/*
 * A six-box one-time-code entry control in which each text box shows one digit or an underscore
 * placeholder. Digit keys are handled on key down: AddDigit writes into the shared _digits buffer,
 * and UpdateView copies the buffer into the boxes, moves focus, republishes Value and recomputes
 * Complete. Arrow, Backspace and Enter keys are handled on key up, and they move focus only within
 * the filled range. _position counts the filled digits and is the next entry slot, so every index
 * below it holds a digit. InternalInitialize must run after InitializeComponent so that _tbs maps
 * indexes to the markup boxes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System;
using System.Linq;
using System.Text;

namespace UiControlsNg
{
    public partial class OttInput : UserControl
    {
        /// <summary>
        /// Sizes both arrays and matches the six boxes d1 to d6.
        /// </summary>
        public const int MaxDigits = 6;
        /// <summary>
        /// Placeholder shown in unfilled boxes; GetEmpty searches for it.
        /// </summary>
        public const char Empty = '_';

        public static readonly StyledProperty<bool> CompleteProperty =
            AvaloniaProperty.Register<OttInput, bool>(nameof(Complete), false);
        public bool Complete
        {
            get => GetValue(CompleteProperty);
            set => SetValue(CompleteProperty, value);
        }

        /// <summary>
        /// The setter rejects input longer than six characters or containing non-digits before
        /// touching any state.
        /// </summary>
        public static readonly StyledProperty<string> ValueProperty =
            AvaloniaProperty.Register<OttInput, string>(nameof(Value), "");
        public string Value
        {
            get => GetValue(ValueProperty);
            set
            {
                // Null or empty clears the digits and position but does not refresh the boxes.
                if (String.IsNullOrEmpty(value))
                {
                    Array.Fill(_digits, Empty);
                    _position = 0;
                    SetValue(ValueProperty, value);
                    return;
                }
                if (value.Length > MaxDigits) throw new ArgumentOutOfRangeException(nameof(value), $"Maximum {MaxDigits} is supported!");
                foreach (char c in value)
                    if (!char.IsDigit(c)) throw new ArgumentOutOfRangeException(nameof(value), "Only digits are supported!");
                // Fills the leading slots, and UpdateView(true) redraws them without calling back
                // into this setter, which would otherwise recurse.
                for (int i = 0; i < value.Length; i++) _digits[i] = value[i];
                SetValue(ValueProperty, value);
                UpdateView(true);
            }
        }
        public event EventHandler<OttCompleteEventArgs>? OnComplete;

        private readonly char[] _digits = new char[MaxDigits];
        private readonly TextBox[] _tbs = new TextBox[MaxDigits];
        /// <summary>
        /// Slots below this index are filled and the rest hold Empty; AddDigit and DeleteDigit keep
        /// that split.
        /// </summary>
        private int _position = 0;

        public OttInput()
        {
            Loaded += OttInput_Loaded;
            KeyUp += OttInput_KeyUp;
            GotFocus += OttInput_GotFocus;
            // The boxes d1 to d6 exist only after this call, so the caret setup and
            // InternalInitialize must follow it.
            InitializeComponent();
            // An alpha of zero makes the caret invisible in every box.
            var caretBg = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            d1.CaretBrush = caretBg;
            d2.CaretBrush = caretBg;
            d3.CaretBrush = caretBg;
            d4.CaretBrush = caretBg;
            d5.CaretBrush = caretBg;
            d6.CaretBrush = caretBg;
            Array.Fill(_digits, Empty);
            InternalInitialize();
        }

        private void OttInput_GotFocus(object? sender, RoutedEventArgs e)
        {
            // If focus lands on the control or on a box past the filled digits, it is moved to the
            // current entry position.
            if (!IsInitialized) return;
            if (GetFocused() >= _position)
            {
                FocusDigit(_position);
            }
        }

        /// <summary>
        /// Resets control
        /// </summary>
        public void Reset()
        {
            Array.Fill(_digits, Empty);
            _position = 0;
            FocusDigit(_position);
            UpdateView();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            OttInput_KeyDown(this, e);
            base.OnKeyDown(e);
        }

        private void InternalInitialize()
        {
            _tbs[0] = d1;
            _tbs[1] = d2;
            _tbs[2] = d3;
            _tbs[3] = d4;
            _tbs[4] = d5;
            _tbs[5] = d6;
        }
        private void OttInput_Loaded(object? sender, EventArgs e)
        {
            UpdateView();
        }

        private void OttInput_KeyDown(object? sender, KeyEventArgs e)
        {
            if (!IsInitialized) return;
            char c = KeyToChar(e.Key);
            if (c != '\0')
            {
                AddDigit(c);
                UpdateView();
            }
        }
        private void OttInput_KeyUp(object? sender, KeyEventArgs e)
        {
            if (!IsInitialized) return;
            int focused = GetFocused();
            // True only when all six digits are filled and focus is on box 5; Backspace then
            // deletes that digit instead of only moving left.
            bool onLastFilledBox = (focused + 1 == MaxDigits) && (_position == MaxDigits);
            
            if (e.Key == Key.Left)
            {   
                // Left moves one box back, clamped at 0, but does nothing when focus is past the
                // entry position.
                if (focused <= _position)
                {
                    focused--;
                    focused = focused < 0 ? 0 : focused;
                    FocusDigit(focused);
                }
                return;
            }
            if (e.Key == Key.Right)
            {
                // Right stops at _position, so focus never passes the first empty box.
                if (focused < _position)
                {
                    focused++;
                    FocusDigit(focused);
                }
                return;
            }
            if (e.Key == Key.Back)
            {
                // With three digits filled, Backspace on box 1 moves focus to box 0, while on box
                // 3 it deletes digit 2.
                if (focused < _position && !onLastFilledBox)
                {
                    focused--;
                    focused = focused < 0 ? 0 : focused;
                    FocusDigit(focused);
                }
                else
                {
                    DeleteDigit();
                    UpdateView();
                }
                return;
            }
            // Confirmation by Enter is signalled separately from the automatic event raised when
            // entry becomes complete.
            if (e.Key == Key.Enter && Complete)
            {
                OnComplete?.Invoke(this, new OttCompleteEventArgs() { Enter = true});
            }
        }
        
        private void UpdateView(bool noUpdate = false)
        {
            for (int i = 0; i < MaxDigits; i++) _tbs[i].Text = _digits[i].ToString();
            if (!noUpdate)
            {
                int focused = GetFocused();
                int empty = GetEmpty();
                // If the focused box differs from _position, focus advances one box: after typing
                // into box 2, focus moves from 2 to 3. Otherwise it goes to the first empty slot.
                int newPos = focused != _position ? focused + 1 : empty;
                FocusDigit(newPos);
                // When this value is non-empty, the nested UpdateView(true) already sets Complete
                // and raises OnComplete, so the check below sees no transition and the event fires
                // once.
                Value = GetCurrentValue();
            }

            var wasComplete = Complete;
            Complete = _position >= MaxDigits;
            // OnComplete fires only on a false-to-true change.
            if (Complete && wasComplete != Complete) {
                OnComplete?.Invoke(this, new OttCompleteEventArgs());    
            }
        }
        private void AddDigit(char c)
        {
            int focused = GetFocused();
            // Typing on an earlier filled box overwrites it and leaves _position unchanged.
            if (focused < _position)
            {
                _digits[focused] = c;
                return;
            }
            // Once all six digits are filled, further appends are ignored.
            if (_position >= MaxDigits) return;
            _digits[_position] = c;
            _position++;
        }
        private void DeleteDigit()
        {
            // Always removes the last filled digit, whichever box has focus.
            if (_position <= 0) return;
            _position--;
            _digits[_position] = Empty;
            FocusDigit(_position);
        }
        /// <summary>
        /// An index of six or more clamps to the last box: after the sixth digit, position 6
        /// focuses box 5.
        /// </summary>
        private void FocusDigit(int position) => _tbs[position < _tbs.Length ? position : _tbs.Length - 1].Focus();
        private string GetCurrentValue()
        {
            var sb = new StringBuilder(MaxDigits);
            for (int i = 0; i < _position; i++) sb.Append(_digits[i]);
            return sb.ToString();
        }

        private int GetFocused()
        {
            for (int i = 0; i < MaxDigits; i++) if (_tbs[i].IsFocused) return i;
            // With no box focused, the control is treated as sitting at the entry position.
            return _position;
        }
        private int GetEmpty()
        {
            for (int i = 0; i < MaxDigits; i++) if (_digits[i] == Empty) return i;
            // When all slots are filled, this returns _position.
            return _position;
        }
        private char KeyToChar(Key key)
        {
            // Top-row and numpad digits map by their offset from D0 or NumPad0, so NumPad7 gives
            // '7'; any other key yields '\0', which key down ignores.
            if (key >= Key.D0 && key <= Key.D9)
                return (char)('0' + (key - Key.D0));
            if (key >= Key.NumPad0 && key <= Key.NumPad9)
                return (char)('0' + (key - Key.NumPad0));
            return '\0';
        }

    }
}
