/*
 * Base window for borderless dialogs: it drops the title bar and resizing, applies
 * "DialogoBaseStyle" when the application defines it, closes on the system close command and lets
 * a left-button press drag the window.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace SolneNo.Desktop.Views
{
    public class DialogoBase : Window
    {
        public DialogoBase()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            if (Application.Current?.TryFindResource("DialogoBaseStyle") is Style estilo)
                Style = estilo;

            CommandBindings.Add(new CommandBinding(
                SystemCommands.CloseWindowCommand,
                (_, _) => Close()
            ));
            MouseLeftButtonDown += (_, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                    try
                    {
                        // DragMove throws InvalidOperationException when the left button is not
                        // down, so that case is ignored.
                        DragMove();
                    }
                    catch (InvalidOperationException)
                    {
                    }
            };
        }
    }
}
