/*
 * A WinUI page whose button handler checks whether Windows would allow Mobile Hotspot sharing over
 * one selected connection profile, without starting the hotspot. It turns every connection profile
 * into a candidate holding an interface name and adapter GUID, and lets the selector choose one.
 * For that profile it then reads the tethering capability, the current access point settings and
 * the operational state, and shows them in a status bar and two text blocks. Any failure lands in
 * a single catch that shows an error state.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Networking.Connectivity;
using Windows.Networking.NetworkOperators;
using System.Net.NetworkInformation;
using GalrovioVpn.Agent.Core;

namespace CalveLia;

public sealed partial class MainPage : Page
{
    public MainPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The button stays disabled while the check runs and is re-enabled in finally, so a second
    /// click cannot start an overlapping check.
    /// </summary>
    private async void CheckButton_Click(object sender, RoutedEventArgs e)
    {
        CheckButton.IsEnabled = false;
        StatusBar.Severity = InfoBarSeverity.Informational;
        StatusBar.Title = "Проверка совместимости";
        StatusBar.Message = "Запрашиваю состояние Mobile Hotspot через Windows API.";
        ResultText.Text = "Идёт проверка…";
        DetailsText.Text = string.Empty;

        try
        {
            var candidates = NetworkInformation.GetConnectionProfiles()
                .Select(profile =>
                {
                    var adapterId = profile.NetworkAdapter.NetworkAdapterId;
                    // Interface ids are compared as GUIDs after trimming braces, so "{...}" and a
                    // bare GUID match. If no interface matches, the alias becomes an empty string.
                    var networkInterface = NetworkInterface.GetAllNetworkInterfaces()
                        .FirstOrDefault(candidateInterface =>
                            Guid.TryParse(candidateInterface.Id.Trim('{', '}'), out var interfaceId) &&
                            interfaceId == adapterId);
                    // The profile is kept next to its candidate because the selection returns only
                    // an adapter id, which must be mapped back to a profile.
                    return new
                    {
                        Profile = profile,
                        Candidate = new GatewayTunnelProfileCandidate(
                            networkInterface?.Name ?? string.Empty,
                            adapterId.ToString("D"),
                            true),
                    };
                })
                .ToArray();
            var selection = GatewayTunnelProfileSelector.SelectGalrovioTunnelProfile(
                candidates.Select(x => x.Candidate));
            if (!selection.IsUsable)
            {
                throw new InvalidOperationException(selection.Reason);
            }

            // The "D" format used above gives the same string form that the selection returns.
            // Single throws if no candidate or more than one candidate has that id, for example
            // two profiles on one adapter; the catch then handles it.
            var selectedCandidate = candidates.Single(x => x.Candidate.AdapterId == selection.AdapterId);
            var profile = selectedCandidate.Profile;
            var capability = GatewayCapabilityMapper.FromTetheringCapability(
                NetworkOperatorTetheringManager.GetTetheringCapabilityFromConnectionProfile(profile).ToString());
            var tetheringManager = NetworkOperatorTetheringManager.CreateFromConnectionProfile(profile);
            var accessPoint = tetheringManager.GetCurrentAccessPointConfiguration();
            var state = tetheringManager.TetheringOperationalState;

            ResultText.Text = capability.Supported
                ? "Windows разрешает Mobile Hotspot для VPN-интерфейса Galrovio."
                : $"Windows не разрешает Mobile Hotspot: {capability.Reason}.";
            DetailsText.Text =
                $"VPN профиль uplink: {profile.ProfileName}\n" +
                $"Адаптер: {selectedCandidate.Candidate.AdapterAlias}\n" +
                $"Состояние точки доступа: {state}\n" +
                $"SSID настроен: {!string.IsNullOrWhiteSpace(accessPoint.Ssid)}\n" +
                "Точка доступа не запускалась. Проверка не подтверждает передачу трафика через VPN.";
            StatusBar.Severity = capability.Supported ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
            StatusBar.Title = capability.Supported ? "Базовая проверка пройдена" : "Требуется действие пользователя или адаптера";
            StatusBar.Message = capability.Supported
                ? "Проверка доступа к API для Galrovio прошла. Реальный VPN-egress всё ещё нужно проверить клиентом."
                : $"Код: {capability.Reason}. Исправьте причину до включения точки доступа.";
        }
        catch (Exception exception)
        {
            ResultText.Text = "Безопасный uplink GalrovioVPN не найден либо API недоступен.";
            // Only the exception type name is shown, not its message.
            DetailsText.Text = $"Ошибка: {exception.GetType().Name}\nТочка доступа не запускалась, сетевые настройки не менялись.";
            StatusBar.Severity = InfoBarSeverity.Error;
            StatusBar.Title = "Проверка не пройдена";
            StatusBar.Message = "Не удалось проверить Mobile Hotspot в пользовательской сессии.";
        }
        finally
        {
            CheckButton.IsEnabled = true;
        }
    }
}
