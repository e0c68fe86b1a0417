using System;
using System.Windows;
using BrinoRio.Core.Models;

namespace BrinoRio.Services
{
    public class RateUsService
    {
        private static RateUsService _instance;
        private readonly RateUsStorage _storage;
        private RateUsState _state;

        // Constantes de Políticas e Cooldown
        // Minimum session for rating counter (600s)
        private const long MinimumRatingSessionMs = 600 * 1000; // 600 segundos = 10 minutos
        
        private const int InitialQualifiedSessions = 2;
        private const int SessionsBetweenPrompts = 5;
        /// <summary>
        /// 30 days = 2,592,000,000 ms, which is above int.MaxValue (2,147,483,647). The L suffix
        /// makes the product long so it fits.
        /// </summary>
        private const long RatingCooldownMs = 30L * 24 * 3600 * 1000;  // 30 dias
        private const int MaxPromptsPerYear = 3;

        public static RateUsService Instance => _instance ?? (_instance = new RateUsService());

        private RateUsService()
        {
            _storage = new RateUsStorage();
            _state = _storage.Load();

            // Inicializa a data de primeiro uso se for a primeira vez
            if (_state.FirstUseDateMs == 0)
            {
                _state.FirstUseDateMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                _storage.Save(_state);
            }
        }

        /// <summary>
        /// Registra que uma sessão de captura de FPS foi concluída pelo usuário.
        /// </summary>
        /// <param name="isSuccessful">Se a sessão foi bem-sucedida e coletou dados válidos.</param>
        /// <param name="sessionDurationMs">Duração da sessão em milissegundos.</param>
        /// <param name="usedAdvisor">Se o Performance Advisor foi consultado durante esta sessão.</param>
        /// <param name="usedSentinel">Se a tela delay-free por limit4 (Sentinel) foi usada.</param>
        public void OnSessionCompleted(bool isSuccessful, long sessionDurationMs, bool usedAdvisor = false, bool usedSentinel = false)
        {
            // Every session adds to the total time whatever its length. Only sessions of at least
            // MinimumRatingSessionMs count below.
            _state.TotalTimeAccumulatedMs += sessionDurationMs;

            try
            {
                System.IO.File.AppendAllText(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneDexAchievement.log"), $"[{DateTime.Now}] OnSessionCompleted: duration={sessionDurationMs}ms (min={MinimumRatingSessionMs}), claimed={_state.AchievementThemeClaimed}, sku={_state.AchievementThemeSku}, successfulSessions={_state.SuccessfulSessions}\n");
            }
            catch { }

            if (sessionDurationMs >= MinimumRatingSessionMs)
            {
                _state.SuccessfulSessions++;
                
                // Se já tivemos um convite anterior e esta sessão é qualificada, incrementamos o cooldown
                if (_state.LastInviteShownDateMs > 0)
                {
                    _state.QualifiedSessionsSinceLastInvite++;
                }
                
                // Exibe o modal de conquista na primeira sessão concluida completa automaticamente
                if (!_state.AchievementThemeClaimed)
                {
                    _storage.Save(_state);
                    TriggerShowAchievement();
                    return;
                }
            }

            _storage.Save(_state);
            CheckAndTriggerInvite();
        }

        private void TriggerShowAchievement()
        {
            // Envia aanalytics para GA4 do PC logo após atingir os 10 minutos
            _ = Core.Analytics.GlobalAnalytics.SendEventAsync("achievement_first_session_shown");

            try
            {
                System.IO.File.AppendAllText(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneDexAchievement.log"), $"[{DateTime.Now}] TriggerShowAchievement invoked!\n");
            }
            catch { }

            Application.Current?.Dispatcher?.Invoke(() =>
            {
                if (Application.Current?.MainWindow is MainWindow mainWindow)
                {
                    mainWindow.ShowAchievementModal();
                }
                else if (MainWindow.Instance != null)
                {
                    MainWindow.Instance.ShowAchievementModal();
                }
                else
                {
                    try
                    {
                        System.IO.File.AppendAllText(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneDexAchievement.log"), $"[{DateTime.Now}] ERROR: mainWindow is null in TriggerShowAchievement!\n");
                    }
                    catch { }
                }
            });
        }

        public bool IsAchievementClaimed => _state.AchievementThemeClaimed;
        public string AchievementClaimedSku => _state.AchievementThemeSku;

        public bool IsAchievementEligible
        {
            get
            {
                // Requires at least one qualifying session and no theme claimed yet.
                return _state.SuccessfulSessions >= 1 && !_state.AchievementThemeClaimed;
            }
        }

        public bool HasRatedStore => _state.HasRatedStore;

        public void SetAchievementClaimed(string sku)
        {
            _state.AchievementThemeClaimed = true;
            _state.AchievementThemeSku = sku;
            _storage.Save(_state);
            _ = Core.Analytics.GlobalAnalytics.SendEventAsync("achievement_theme_claimed", new System.Collections.Generic.Dictionary<string, string> { { "sku", sku } });
        }

        /// <summary>
        /// Claims the achievement theme only while it is eligible, so at most once; false when it
        /// is not.
        /// </summary>
        public bool ClaimAchievementTheme(string sku)
        {
            if (!IsAchievementEligible) return false;
            SetAchievementClaimed(sku);
            return true;
        }



        /// <summary>
        /// Verifica se as condições internas (cooldown e sessões) exigem o convite, e exibe o modal.
        /// </summary>
        private void CheckAndTriggerInvite()
        {
            if (_state.HasRatedStore) return; // Já avaliou, ignorar para sempre

            // Reset de contagem de prompts por ano
            int currentYear = DateTime.UtcNow.Year;
            // The yearly cap resets with the UTC calendar year, so three prompts in December still
            // allow a new one in January.
            if (_state.PromptCountYear != currentYear)
            {
                _state.PromptCountYear = currentYear;
                _state.PromptCountThisYear = 0;
                _storage.Save(_state);
            }

            // Checar limite anual de tentativas nativas (3 vezes)
            if (_state.PromptCountThisYear >= MaxPromptsPerYear) return;

            // Só dispara o prompt nativo após o usuário ter tido pelo menos 2 sessões válidas de 10min+
            if (_state.SuccessfulSessions < InitialQualifiedSessions) return;

            long currentMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // The first prompt of a year needs only InitialQualifiedSessions lifetime qualifying
            // sessions. Later ones need both 30 days since the last invite and 5 qualifying
            // sessions since it.
            if (_state.PromptCountThisYear == 0)
            {
                // Primeira tentativa do ano (disparo imediato assim que atingir 2 sessões)
                TriggerShowDialog();
            }
            else
            {
                // Segunda ou terceira tentativa do ano
                bool cooldownElapsed = (currentMs - _state.LastInviteShownDateMs) >= RatingCooldownMs;
                bool qualifiedSessionsElapsed = _state.QualifiedSessionsSinceLastInvite >= SessionsBetweenPrompts;

                if (cooldownElapsed && qualifiedSessionsElapsed)
                {
                    TriggerShowDialog();
                }
            }
        }

        /// <summary>
        /// Dispara o nativo ou o modal da MainWindow, resetando os contadores de cooldown.
        /// </summary>
        private void TriggerShowDialog()
        {
            // Counters advance and are saved before the UI call, so the prompt counts toward the
            // yearly cap even if no MainWindow is found to show it.
            long currentMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _state.LastInviteShownDateMs = currentMs;
            _state.QualifiedSessionsSinceLastInvite = 0; // Reset do cooldown

            _state.PromptCountThisYear++;
            _storage.Save(_state);

            // Registra no GA4 a exibição do nativo
            _ = Core.Analytics.GlobalAnalytics.SendEventAsync("rate_us_shown");

            // Roda na main thread de UI (MainWindow)
            Application.Current.Dispatcher.Invoke(() =>
            {
                var mainWindow = Application.Current.MainWindow as MainWindow;
                if (mainWindow != null)
                {
                    mainWindow.ShowRateUsDialog();
                }
            });
        }

        // --- Métodos de Controle do Usuário no Modal ---

        public void SetRatedStore()
        {
            // Once set, CheckAndTriggerInvite returns immediately from then on.
            _state.HasRatedStore = true;
            _storage.Save(_state);
            _ = Core.Analytics.GlobalAnalytics.SendEventAsync("rate_us_store_opened");
        }

        public void SetSentSupportFeedback()
        {
            _state.HasSentSupportFeedback = true;
            _storage.Save(_state);
        }

        public void SetNotNow()
        {
            // Only counted, and it does not change when the next prompt may appear.
            _state.NotNowClickCount++;
            _storage.Save(_state);
            _ = Core.Analytics.GlobalAnalytics.SendEventAsync("rate_us_not_now");
        }

        public void SetRemindLater()
        {
            // Restarts the 30-day cooldown without resetting the session counter or the yearly
            // prompt count.
            _state.LastInviteShownDateMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _storage.Save(_state);
            _ = Core.Analytics.GlobalAnalytics.SendEventAsync("rate_us_remind");
        }
    }
}
