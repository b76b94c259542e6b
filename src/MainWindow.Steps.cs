/*
 * Builds and switches the pages of the setup wizard that this part of MainWindow owns, and keeps
 * the progress bar in step with them. SetStep is the central path: it records currentStep, resets
 * the shared chrome (overlay, header, back button, loading overlay, margins), calls one builder
 * for the step, then feeds GetFlowSteps and GetStepIndex to progressHost and calls RefreshView.
 * The builders read shared window state such as currentFlow, session, hasChanges, isOnboarding,
 * routes and chosenMap, and write into fields like userNameBox, statusTitle and detailText that
 * event handlers and RefreshConnectStatus use later. The map chooser hands its controls to a
 * MapChooser and loads the route list only once, caching it in routes.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Localization;

namespace
   App;

public sealed partial class
   MainWindow : Window {
    // - Steps ------------------------------------------------------------------------------
    private string[]
        GetFlowSteps() {
        // Returns the progress labels for currentFlow. GetStepIndex finds steps by comparing
        // against these strings, so the order here decides each step's position on the progress
        // bar.
        switch (currentFlow) {
            case Flow.Install:
                // The install list leaves out the Strings.Dq label, which GetStepIndex uses for
                // ChooseMap, whenever installPath is set or a code is pending. That gives five
                // labels instead of six, and ChooseMap then has no slot.
                string[] steps =
                    installPath !=
                    null ||
                    hasPendingCode
                        ? new[] {
                            Strings.Dp(),
                            Strings.DQ(),
                            Strings.DR(),
                            Strings.Dr(),
                            Strings.DS()
                        }
                        : new[] {
                            Strings.Dp(),
                            Strings.DQ(),
                            Strings.Dq(),
                            Strings.DR(),
                            Strings.Dr(),
                            Strings.DS()
                        };
                // The Strings.Ds label, which GetStepIndex matches for Step.Onboard, is put in
                // front only when hasChanges and isOnboarding are both true. For example, with
                // installPath null, no pending code and both flags set, the list has seven labels
                // and the Strings.Dp entry moves from index 0 to 1.
                if (!hasChanges ||
                    !isOnboarding) {
                    return steps;
                }

                return new[] {
                        Strings.Ds()
                    }
                    .Concat(steps)
                    .ToArray();
            // Activate flow: four labels and no map or install entries, so ChooseMap and
            // Installing look up to -1 here.
            case Flow.Activate:
                return new[] {
                    Strings.Dp(),
                    Strings.DQ(),
                    Strings.Dr(),
                    Strings.DS()
                };
            // Manage flow labels. GetStepIndex returns fixed positions 0 to 4 for Library, Routes,
            // Activities, Pois and Beacon, so this order must stay matched to those numbers.
            case Flow.Manage:
                return new[] {
                    Strings.g(),
                    Strings.aB(),
                    Strings.DT(),
                    Strings.Dt(),
                    Strings.DU()
                };
            case Flow.Logs:
                return new[] {
                    Strings.Dp(),
                    Strings.Du()
                };
            case Flow.MyWatch:
                return new[] {
                    Strings.DV()
                };
            // Any other flow shows a single label.
            default:
                return new[] {
                    Strings.Dv()
                };
        }
    }

    /// <summary>
    /// Gives the current step's position in GetFlowSteps. Label-based steps are found with
    /// Array.IndexOf, so a step whose label is absent from the current flow's list yields -1, e.g.
    /// ChooseMap while installPath is set.
    /// </summary>
    private int GetStepIndex() {
        string[] steps =
            GetFlowSteps();
        string label;
        switch (currentStep) {
            case Step.Onboard:
                label =
                    Strings.Ds();
                break;
            case Step.Connect:
                label =
                    Strings.Dp();
                break;
            case Step.Licence:
                label =
                    Strings.DQ();
                break;
            // Manage-flow steps use fixed positions that mirror the Flow.Manage array instead of
            // looking their label up.
            case Step.Library:
                return 0;
            case Step.Routes:
                return 1;
            case Step.Activities:
                return 2;
            case Step.Pois:
                return 3;
            case Step.Beacon:
                return 4;
            case Step.Register:
                label =
                    Strings.Dr();
                break;
            case Step.ChooseMap:
                label =
                    Strings.Dq();
                break;
            case Step.Installing:
                label =
                    Strings.DR();
                break;
            // Done points one past the last label; with five install labels this returns 5.
            case Step.Done:
                return steps.Length;
            // Welcome, Choose, Planner, MyWatch and any other step fall here and report position
            // 0.
            default:
                return 0;
        }

        // IndexOf compares strings by value; a -1 result is handed on to progressHost.SetSteps
        // unchanged.
        return Array.IndexOf(steps, label);
    }

    // - Navigation ---------------------------------------------------------------------------
    private void SetStep(
        Step step
    ) {
        // currentStep must be set first: builders such as BuildOnboardView and
        // RefreshConnectStatus (which returns early unless currentStep is Connect) read it, and so
        // does GetStepIndex at the end of this method.
        currentStep =
            step;
        // An overlay left over from the previous page is cleared and hidden before the new page is
        // built.
        if (overlayPanel.Children.Count > 0) {
            overlayPanel.Children.Clear();
            overlayPanel.IsVisible =
                false;
        }

        // The header panel is hidden on steps that IsNavigableStep accepts and shown on all
        // others.
        headerPanel.IsVisible =
            !IsNavigableStep(
                step
            );
        // Back is offered only when there is history, and never on Installing, Done or Register.
        backButton.IsVisible =
            stepHistory.Count >
            0 &&
            step !=
            Step.Installing &&
            step !=
            Step.Done &&
            step !=
            Step.Register;
        // The loading overlay is reset to visible, enabled and the default Strings.DC label.
        // Builders then adjust it: BuildOnboardView and BuildChooseMapView change its label and
        // enabled state, and BuildWelcomeView hides it.
        loadingOverlay.IsVisible =
            true;
        loadingOverlay.IsEnabled =
            true;
        loadingOverlay.Label =
            Strings.DC();
        appLine.IsVisible =
            step !=
            Step.Installing;
        // flowStepsCaption is shown on every step except Welcome, but not on main steps of the Manage flow;
        // manageStepsCaption then takes its place exactly when flowStepsCaption is hidden, again except on Welcome.
        flowStepsCaption.IsVisible =
            step !=
            Step.Welcome &&
            (!IsMainStep(
                 step
             ) ||
             currentFlow !=
             Flow.Manage);
        manageStepsCaption.IsVisible =
            !flowStepsCaption.IsVisible &&
            step !=
            Step.Welcome;
        // Default content margin with 12 at the bottom; several builders replace it with their
        // own.
        contentHost.Margin =
            new(
                0,
                0,
                0,
                12
            );
        // statusText is cleared and autoContinueScheduled reset on every step change, so a delayed continue
        // scheduled by RefreshConnectStatus can be scheduled again when Connect is entered anew.
        statusText =
            null;
        autoContinueScheduled =
            false;
        // Exactly one builder runs for the chosen step and fills contentHost.
        switch (step) {
            case Step.Welcome:
                BuildWelcomeView();
                break;
            case Step.Choose:
                BuildChooseView();
                break;
            case Step.Planner:
                BuildPlannerView();
                break;
            case Step.Onboard:
                BuildOnboardView();
                break;
            case Step.Connect:
                BuildConnectView();
                break;
            case Step.ChooseMap:
                BuildChooseMapView();
                break;
            case Step.Installing:
                ShowInstallProgress();
                break;
            case Step.Licence:
                ShowInstallStart();
                break;
            case Step.Library:
                BuildLibraryView();
                break;
            case Step.Routes:
                BuildRoutesView();
                break;
            case Step.Pois:
                // The points-of-interest page is built only when HasValidInstall holds; otherwise
                // ShowDetail is called with the Strings.Dt label.
                if (HasValidInstall()) {
                    BuildPoisView();
                } else {
                    ShowDetail(
                        Strings.Dt()
                    );
                }

                break;
            case Step.Activities:
                BuildActivitiesView();
                break;
            case Step.Beacon:
                BuildBeaconView();
                break;
            case Step.Register:
                ShowActivateStep();
                break;
            case Step.Done:
                ShowDoneStep();
                break;
            case Step.MyWatch:
                BuildMyWatchView();
                break;
        }

        // The progress bar reacts to clicks only in the Manage flow.
        progressHost.IsInteractive =
            currentFlow ==
            Flow.Manage;
        // Labels and index are worked out from currentFlow and currentStep after the builder has
        // run.
        progressHost.SetSteps(
            GetFlowSteps(),
            GetStepIndex()
        );
        // RefreshView runs last, after content, chrome and progress are all set.
        RefreshView();
    }

    /// <summary>
    /// Sets the page title and subtitle; an empty subtitle is hidden so it takes no room.
    /// </summary>
    private void SetHeader(
        string title,
        string subtitle
    ) {
        titleText.Text =
            title;
        subtitleText.Text =
            subtitle;
        subtitleText.IsVisible =
            subtitle.Length >
            0;
    }

    /// <summary>
    /// Builds the manage dashboard: up to three status cards followed by fixed tiles, all in
    /// navigator.Grid, shown under an ActionCard inside a ScrollViewer. Each card and tile hands
    /// activation to a handler on navigator, which is owned by this window.
    /// </summary>
    private void BuildWelcomeView() {
        StepNavigator
            navigator =
                new() {
                    Owner =
                        this
                };
        // The loading overlay that SetStep turned on is hidden on this page.
        loadingOverlay.IsVisible =
            false;
        // Three columns when the window is at least 1300 wide, otherwise two. This is read once
        // while building, so resizing has no effect until the page is built again.
        navigator.Grid =
            new UniformGrid(
                ) {
                    Columns =
                        Bounds.Width >=
                        1300
                            ? 3
                            : 2
                };
        // appMissing is stored in a field and holds when there is a session, HasError is true and
        // IsInstalled is false.
        appMissing =
            session !=
            null &&
            session.HasError(
            ) &&
            !session.IsInstalled(
            );
        // canUpgradePaired also needs a paired device whose Name equals session.Title and no
        // selected route.
        bool
            canUpgradePaired =
                session !=
                null &&
                session.HasError() &&
                pairedDevice !=
                null &&
                pairedDevice.Name ==
                session.Title(
                ) &&
                !HasSelectedRoute(
                );
        // The upgrade card comes first. The null check on pairedDevice inside canUpgradePaired is
        // what backs the ! on pairedDevice here.
        if (canUpgradePaired) {
            var
                card =
                    new OptionCard(
                        Palette.Ico.Upgrade,
                        Strings.DW(
                        ),
                        Strings.Dw() +
                        pairedDevice!.Profile.Name +
                        Strings.DX(
                        ),
                        true
                    ) {
                        Margin =
                            new(
                                0,
                                0,
                                14,
                                14
                            )
                    };
            card.AddActivated(
                navigator.ShowUpgrade
            );
            ((IList<Control>) navigator.Grid.Children).Add(
                card
            );
        }

        // The watch card appears only without the upgrade card, so the two never show together.
        if (appMissing &&
            !canUpgradePaired) {
            var
                card =
                    new OptionCard(
                        Palette.Ico.Watch,
                        Strings.Dx(),
                        Strings.DY(),
                        true
                    ) {
                        Margin =
                            new(
                                0,
                                0,
                                14,
                                14
                            )
                    };
            card.AddActivated(
                navigator.ShowAppInstall
            );
            ((IList<Control>) navigator.Grid.Children).Add(
                card
            );
        }

        // GetPendingUpdateVersion is used only when there is a session with HasError true and IsInstalled
        // true, and appMissing is false; otherwise statusLine takes the Strings.f value.
        string
            statusLine =
                !appMissing &&
                session !=
                null &&
                session.HasError() &&
                session.IsInstalled()
                    ? GetPendingUpdateVersion()
                    : Strings.f();
        // The download card appears only when statusLine has at least one character.
        if (statusLine.Length >
            0) {
            var
                card =
                    new OptionCard(
                        Palette.Ico.Download,
                        Strings.Dy(),
                        Strings.DZ() +
                        statusLine +
                        Strings.Dz(),
                        true
                    ) {
                        Margin =
                            new(
                                0,
                                0,
                                14,
                                14
                            )
                    };
            card.AddActivated(
                navigator.ShowUpdate
            );
            ((IList<Control>) navigator.Grid.Children).Add(
                card
            );
        }

        // Job boxes. Each owns where it routes to, so this flow
        // table is only the entry points.
        navigator.AddTile(
            Palette.Ico.Watch,
            appMissing
                ? Strings.dB()
                : statusLine.Length >
                  0
                    ? Strings.da()
                    : Strings.dA(),
            Strings.db(),
            navigator.ShowInstall
        );
        // Tiles follow any status cards in the order added. The first tile's title depends on
        // appMissing first and statusLine second, so it always matches whichever status card is
        // showing.
        navigator.AddTile(
            Palette.Ico.Map,
            Strings.g(),
            Strings.dC(),
            navigator.ShowLibrary
        );
        navigator.AddTile(
            Palette.Ico.Route,
            Strings.aB(),
            Strings.dc(),
            navigator.ShowRoutes
        );
        navigator.AddTile(
            Palette.Ico.Track,
            Strings.DT(),
            Strings.dD(),
            navigator.ShowActivities
        );
        navigator.AddTile(
            Palette.Ico.Pin,
            Strings.Dt(),
            Strings.dd(),
            navigator.ShowPois
        );
        navigator.AddTile(
            Palette.Ico.Beacon,
            Strings.DU(),
            Strings.dE(),
            navigator.ShowBeacon
        );
        navigator.AddTile(
            Palette.Ico.Shield,
            Strings.de(),
            Strings.dF(),
            navigator.ShowChoose
        );
        navigator.AddTile(
            Palette.Ico.Watch,
            Strings.DV(),
            Strings.df(),
            navigator.ShowMyWatch
        );
        // The -14 right margin cancels the 14-pixel right margin each status card carries, so the
        // last column lines up with the ActionCard.
        navigator.Grid.Margin =
            new(
                0,
                16,
                -14,
                0
            );
        // The ActionCard title is the Strings.DD label when GetUserName returns null or empty, and
        // otherwise Strings.dG followed by that name. GetUserName is called once for the test and
        // again for the text.
        contentHost.Content =
            new ScrollViewer(
            ) {
                Content =
                    new StackPanel(
                    ) {
                        Children = {
                            new ActionCard(
                                string.IsNullOrEmpty(
                                    GetUserName(
                                    )
                                )
                                    ? Strings.DD()
                                    : Strings.dG() +
                                      GetUserName(
                                      ),
                                GetStatusLine(
                                ),
                                Strings.f(
                                ),
                                Strings.f(
                                ),
                                null
                            ),
                            navigator.Grid
                        }
                    }
            };
        // A small negative top margin replaces SetStep's default for this page.
        contentHost.Margin =
            new(
                0,
                -2,
                0,
                0
            );
    }

    /// <summary>
    /// Builds the one-line status shown in the ActionCard by stepping through the session's state.
    /// With no session it shows AttachedWatch.LastError, or the Strings.dg label when there is none.
    /// Otherwise it starts from the current release's a, or session.Name, and appends a different
    /// suffix for the no-error case, the not-installed case and the installed case.
    /// </summary>
    private string GetStatusLine(
    ) {
        if (session ==
            null) {
            return
                AttachedWatch.LastError(
                ) ??
                Strings.dg();
        }

        string
            name =
                session.CurrentRelease(
                )?.a ??
                session.Name();
        if (!session.HasError()) {
            return
                name +
                Strings.dH();
        }

        if (!session.IsInstalled()) {
            return
                name +
                Strings.dh();
        }

        // In the installed case the target version and its separator are added only when
        // GetTargetVersion returns one, and the Strings.dJ part only when NeedsUpdate is true.
        string? version =
            GetTargetVersion();
        return
            name +
            Strings.dI() +
            (version !=
             null
                 ? version +
                   Strings.G()
                 : Strings.f()) +
            Strings.di() +
            (NeedsUpdate()
                ? Strings.dJ()
                : Strings.f()) +
            Strings.Y();
    }

    // ------- Onboarding ------------------------
    private void BuildOnboardView(
    ) {
        // Builds the onboarding page: a card of four feature rows, then a name field with a
        // clickable hint next to it.
        SetHeader(
            Strings.dj(),
            Strings.dK()
        );
        loadingOverlay.Label =
            Strings.dk();
        // Holds the caption and the four feature rows.
        StackPanel
            features =
                new() {
                    Spacing =
                        12
                };
        TextBlock
            featuresCaption =
                Palette.CreateText(
                    Strings.dL(),
                    Palette.TextMuted,
                    11,
                    FontWeight.SemiBold,
                    false
                );
        featuresCaption.LetterSpacing =
            1.2;
        ((IList<Control>) features.Children).Add(
            featuresCaption
        );
        // Each tuple becomes one row, with the icon in a rounded tile and the title and
        // description stacked beside it.
        foreach ((
                 Palette.Ico icon,
                 string title,
                 string description) in
             new (
                 Palette.Ico,
                 string,
                 string
             )[] {
                 (
                     Palette.Ico.Watch,
                     Strings.dl(),
                     Strings.dM()
                 ),
                 (
                     Palette.Ico.Shield,
                     Strings.dm(),
                     Strings.dN()
                 ),
                 (
                     Palette.Ico.Map,
                     Strings.dn(),
                     Strings.dO()
                 ),
                 (
                     Palette.Ico.Check,
                     Strings.@do(),
                     Strings.dP()
                 )
             }) {
            // The column layout comes from the Strings.dp string, the same one CreateNumberedList
            // and BuildChooseMapView pass to their definitions.
            Grid
                row =
                    new() {
                        ColumnDefinitions =
                            new ColumnDefinitions(
                                Strings.dp()
                            ),
                        ColumnSpacing =
                            12
                    };
            ((IList<Control>) row.Children).Add(
                new Border(
                    ) {
                        Width =
                            34,
                        Height =
                            34,
                        CornerRadius =
                            new(
                                9
                            ),
                        Background =
                            Palette.TealSurface,
                        VerticalAlignment =
                            VerticalAlignment.Top,
                        Child =
                            Palette.CreateIcon(
                                icon,
                                18,
                                Palette.AccentCyan,
                                2
                            )
                    }
            );
            // The texts go in column 1; the icon tile stays in column 0, the default.
            StackPanel
                texts =
                    new() {
                        Spacing =
                            1,
                        Children = {
                            Palette.CreateText(
                                title,
                                Palette.TextPrimary,
                                14,
                                FontWeight.SemiBold,
                                true
                            ),
                            Palette.CreateText(
                                description,
                                Palette.TextMuted,
                                12.5,
                                FontWeight.Normal,
                                true
                            )
                        }
                    };
            Grid.SetColumn(
                texts,
                1
            );
            row.Children.Add(
                texts
            );
            ((IList<Control>) features.Children).Add(
                row
            );
        }

        TextBlock
            nameCaption =
                Palette.CreateText(
                    Strings.dQ(),
                    Palette.TextMuted,
                    11,
                    FontWeight.SemiBold,
                    false
                );
        nameCaption.LetterSpacing =
            1.2;
        // userNameBox is a field, so OnUserNameChanged and OnKeyDown work on this box. It is
        // prefilled from GetUserName, or from Strings.f when that is null, and limited to 40
        // characters.
        userNameBox =
            new(
            ) {
                Text =
                    GetUserName() ??
                    Strings.f(
                    ),
                MaxLength =
                    40,
                FontSize =
                    17,
                Width =
                    340,
                Background =
                    Palette.Surface,
                Padding =
                    new(
                        12,
                        8
                    ),
                HorizontalAlignment =
                    HorizontalAlignment.Left
            };
        userNameBox.TextChanged +=
            OnUserNameChanged;
        userNameBox.KeyDown +=
            OnKeyDown;
        TextBlock
            hint =
                Palette.CreateText(
                    Strings.dq(),
                    Palette.TextMuted,
                    12.5,
                    FontWeight.Normal,
                    true
                );
        // The hint behaves as a link, with a hand cursor and OnPointerReset run when the pointer
        // is released.
        hint.Cursor =
            new(
                StandardCursorType.Hand
            );
        hint.VerticalAlignment =
            VerticalAlignment.Center;
        hint.PointerReleased +=
            OnPointerReset;
        contentHost.Content =
            new StackPanel(
            ) {
                Spacing =
                    18,
                Children = {
                    Palette.CreateCard(
                        features,
                        new Thickness(
                            22
                        )
                    ),
                    new StackPanel(
                        ) {
                            Spacing =
                                8,
                            Children = {
                                nameCaption,
                                new StackPanel(
                                    ) {
                                        Orientation =
                                            Orientation
                                                .Horizontal,
                                        Spacing =
                                            18,
                                        Children = {
                                            userNameBox,
                                            hint
                                        }
                                    }
                            }
                        }
                }
            };
        // Zero margin replaces SetStep's default on this page.
        contentHost.Margin =
            new(
                0
            );
        // Paired already: a name is saved, no need to make them retype it.
        loadingOverlay.IsEnabled =
            (userNameBox.Text ??
             Strings.f(
             )).Trim(
            ).Length >
            0 ||
            ErrorMessage !=
            null;
        // Posting defers focusing until after this method returns and the new content is in place.
        Dispatcher.UIThread.Post(
            FocusUserNameBox
        );
    }

    /// <summary>
    /// Builds a vertical list with one row per string, each with a round badge numbered from 1.
    /// Three lines give badges 1, 2 and 3; no lines give an empty panel.
    /// </summary>
    private static Control CreateNumberedList(
        params string[] lines
    ) {
        StackPanel
            list =
                new(
                ) {
                    Spacing =
                        14
                };
        for (int
             index =
                 0;
             index <
             lines.Length;
             index++) {
            Grid
                row =
                    new(
                    ) {
                        ColumnDefinitions =
                            new ColumnDefinitions(
                                Strings.dp()
                            ),
                        ColumnSpacing =
                            12
                    };
            // A 26 by 26 border with corner radius 13 draws a circle.
            Border
                badge =
                    new(
                    ) {
                        Width =
                            26,
                        Height =
                            26,
                        CornerRadius =
                            new(
                                13
                            ),
                        Background =
                            Palette.TealSurface,
                        VerticalAlignment =
                            VerticalAlignment.Top,
                        Child =
                            new TextBlock(
                                ) {
                                    Text =
                                        (index + 1).ToString(
                                        ),
                                    FontWeight =
                                        FontWeight.Bold,
                                    Foreground =
                                        Palette.AccentCyan,
                                    HorizontalAlignment =
                                        HorizontalAlignment.Center,
                                    VerticalAlignment =
                                        VerticalAlignment.Center
                                }
                    };
            ((IList<Control>) row.Children).Add(
                badge
            );
            // The line's text sits in column 1, next to its badge in column 0.
            TextBlock
                text =
                    Palette.CreateText(
                        lines[
                            index
                        ],
                        Palette.TextPrimary,
                        14,
                        FontWeight.Normal,
                        true
                    );
            text.VerticalAlignment =
                VerticalAlignment.Center;
            Grid.SetColumn(
                text,
                1
            );
            ((IList<Control>) row.Children).Add(
                text
            );
            ((IList<Control>) list.Children).Add(
                row
            );
        }

        return
            list;
    }

    // ------- Connect -------------------------------------
    private void BuildConnectView(
    ) {
        // Header text depends on hasChanges, which also decides whether RefreshConnectStatus may
        // continue on its own.
        SetHeader(
            hasChanges
                ? Strings.dl()
                : Strings.dR(
                ),
            hasChanges
                ? Strings.dS()
                : Strings.dr(
                )
        );
        // statusTitle and detailText are created anew on each build; RefreshConnectStatus writes
        // into these fields.
        statusTitle =
            Palette.CreateText(
                Strings.f(
                ),
                Palette.Amber,
                16,
                FontWeight.Bold,
                true
            );
        detailText =
            Palette.CreateText(
                Strings.f(
                ),
                Palette.TextMuted,
                13,
                FontWeight.Normal,
                true
            );
        contentHost.Content =
            new StackPanel(
            ) {
                Spacing =
                    16,
                Children = {
                    Palette.CreateCard(
                        CreateNumberedList(
                            Strings.ds(
                            ),
                            Strings.dT(
                            ),
                            Strings.dt(
                            )
                        ),
                        null
                    ),
                    new StackPanel(
                        ) {
                            Spacing =
                                4,
                            Margin =
                                new(
                                    2,
                                    4,
                                    0,
                                    0
                                ),
                            Children = {
                                statusTitle,
                                detailText
                            }
                        }
                }
            };
        contentHost.Margin =
            new(
                0
            );
        // Fills the status lines at once instead of waiting for the next refresh.
        RefreshConnectStatus(
        );
    }

    /// <summary>
    /// Shows one of three connection states and switches the loading overlay's enabled flag with
    /// it. It may also schedule an automatic continue.
    /// </summary>
    private void RefreshConnectStatus(
    ) {
        // Does nothing before the connect view has been built or while another step is current, so
        // callers can call it at any time.
        if (statusTitle ==
            null ||
            Step.Connect !=
            currentStep) {
            return;
        }

        // No session: amber title, detail from AttachedWatch.LastError or a default label, and the
        // overlay is disabled.
        if (session ==
            null) {
            statusTitle.Foreground =
                Palette.Amber;
            statusTitle.Text =
                AttachedWatch.LastError(
                ) !=
                null
                    ? Strings.du(
                    )
                    : Strings.dU(
                    );
            detailText.Text =
                AttachedWatch.LastError(
                ) ??
                Strings.dV();
            loadingOverlay.IsEnabled =
                false;
            return;
        }

        // A session whose HasError is false gets a red title and a title and detail pair from
        // FieldCatalog.BuildMessagePair, and the overlay is disabled.
        if (!session.HasError()) {
            (string title,
                string detail) =
                FieldCatalog.BuildMessagePair(
                    session.CurrentRelease(
                    ),
                    session.Channel() ??
                    session.Name(),
                    session.Version()
                );
            statusTitle.Foreground =
                Palette.Red;
            statusTitle.Text =
                title;
            detailText.Text =
                detail;
            loadingOverlay.IsEnabled =
                false;
            return;
        }

        // Any other session is shown green, with the Strings.dW part added only when hasChanges is
        // true.
        statusTitle.Foreground =
            Palette.Green;
        statusTitle.Text =
            Strings.dv() +
            session.Name(
            ) +
            (hasChanges
                ? Strings.dW()
                : Strings.f());
        // Three detail forms: CanInstall uses the current release's a and the version; a null
        // Status uses the release's a or the channel and the version; otherwise the channel,
        // status and version. All three forms end with Strings.y and the platform.
        detailText.Text =
            (session.CanInstall(
             )
                 ? session.CurrentRelease(
                   )!.a +
                   Strings.dw(
                   ) +
                   session.Version(
                   ) +
                   Strings.dY()
                 : session.InstalledAppText(
                   ) ==
                   null
                     ? (session.CurrentRelease(
                        )?.a ??
                        session.Channel(
                        )) +
                       Strings.dw(
                       ) +
                       session.Version(
                       ) +
                       Strings.dX()
                     : $"{session.Channel(
                       )}" +
                       (Strings.y(
                        )) +
                       $"{session.InstalledAppText(
                         )}" +
                       Strings.dx(
                       ) +
                       $"{session.Version(
                         )}") +
            (Strings.y(
             )) +
            session.Platform(
            );
        // Only this green state enables the overlay.
        loadingOverlay.IsEnabled =
            true;
        // Continuing on its own needs hasChanges, no repair already scheduled, no ErrorMessage and
        // the Install flow.
        if (!hasChanges ||
            autoContinueScheduled ||
            ErrorMessage !=
            null ||
            currentFlow !=
            Flow.Install) {
            return;
        }

        // autoContinueScheduled is set before scheduling, so repeated refreshes schedule only one continue
        // until SetStep clears the flag.
        autoContinueScheduled =
            true;
        // GoToNextStep runs once, 1400 ms later.
        DispatcherTimer.RunOnce(
            GoToNextStep,
            TimeSpan.
                FromMilliseconds(
                    1400
                )
        );
    }

    /// <summary>
    /// Builds the map chooser: a search box above a card where a results list and a status text
    /// share one cell. The controls are handed to a MapChooser that handles search, selection
    /// and double-tap.
    /// </summary>
    private void BuildChooseMapView(
    ) {
        MapChooser
            waiter =
                new() {
                    Owner =
                        this
                };
        SetHeader(
            Strings.dn(),
            Strings.dy()
        );
        // Continue stays disabled until chosenMap is set.
        loadingOverlay.IsEnabled =
            chosenMap !=
            null;
        loadingOverlay.Label =
            Strings.dZ();
        waiter.SearchBox =
            new(
            ) {
                Watermark =
                    Strings.dz(),
                FontSize =
                    14,
                Background =
                    Palette.Surface,
                Padding =
                    new(
                        12,
                        9
                    )
            };
        waiter.ResultsList =
            new(
            ) {
                Background =
                    Palette.Surface,
                ItemTemplate =
                    CreateRouteItemTemplate(
                    )
            };
        waiter.StatusText =
            Palette.CreateText(
                Strings.EA(
                ),
                Palette.TextMuted,
                13.5,
                FontWeight.Normal,
                true
            );
        waiter.StatusText.Margin =
            new(
                12
            );
        // Row layout comes from Strings.dp. The search box is in row 0, and the card added below
        // is moved to row 1 through Children[1].
        Grid
            layout =
                new() {
                    RowDefinitions =
                        new RowDefinitions(
                            Strings.dp()
                        ),
                    RowSpacing =
                        12,
                    Children = {
                        waiter.SearchBox
                    }
                };
        // Results list and status text fill the same grid cell and overlap.
        Grid
            listHost =
                new() {
                    Children = {
                        waiter.ResultsList,
                        waiter.StatusText
                    }
                };
        ((IList<Control>) layout.Children).Add(
            Palette.CreateCard(
                listHost,
                new Thickness(
                    8
                )
            )
        );
        Grid.SetRow(
            layout.Children[
                1
            ],
            1
        );
        contentHost.Content =
            layout;
        contentHost.Margin =
            new(
                0,
                0,
                0,
                12
            );
        // waiter.Key comes from session.Model, or the Strings.Ea label when there is no
        // session or no message.
        waiter.Key =
            session?.Model(
            ) ??
            Strings.Ea(
            );
        waiter.SearchBox.TextChanged +=
            waiter.OnSearchTextChanged;
        waiter.ResultsList.SelectionChanged +=
            waiter.OnSelectionChanged;
        waiter.ResultsList.DoubleTapped +=
            waiter.OnDoubleTapped;
        // routes is kept between builds: when it is already loaded the waiter only refreshes,
        // otherwise the list is loaded first.
        if (routes !=
            null) {
            waiter.Refresh();
            return;
        }

        // LoadMapsAsync is not awaited, so this method returns before loading ends; the
        // outcome arrives through waiter.RefreshNow or waiter.ShowError.
        LoadMapsAsync(
            waiter.RefreshNow,
            waiter.ShowError
        );
    }

    /// <summary>
    /// Loads the field list into routes and then calls onSuccess. Any exception, whether from
    /// loading or from onSuccess, goes to onError, and nothing is reported when onError is null.
    /// </summary>
    private async void LoadMapsAsync(
        Action?
            onSuccess,
        Action<Exception>?
            onError
    ) {
        try {
            // routes is set before onSuccess runs, so the callback sees the loaded list.
            routes =
                await FieldCatalog.LoadFields();
            onSuccess?.Invoke(
            );
        } catch (Exception
                 ex) {
            onError?.Invoke(
                ex
            );
        }
    }

    /// <summary>
    /// List items are built by BuildListItem; the true argument lets the template reuse item
    /// controls.
    /// </summary>
    private IDataTemplate CreateRouteItemTemplate(
    ) {
        return
            new FuncDataTemplate<ListEntry>(
                DelegateCache.Instance.BuildListItem,
                true
            );
    }
}
