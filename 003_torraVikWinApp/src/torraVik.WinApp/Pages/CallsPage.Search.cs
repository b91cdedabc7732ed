/*
 * Searches saved calls and switches the page between three displays: the grouped result panel, a
 * single message label, or the ordinary call list. RunSearchAsync narrows the store query by the
 * selected period and speaker variants. It then does one of three things: shows the results built
 * by SearchView, shows a message through ShowSearchMessage, or calls HideSearch and
 * ReloadListAsync when the query leaves no terms to compare.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using torraVik.Core.Storage;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Resources.Strings;
using torraVik.WinApp.Services;
using torraVik.WinApp.Views;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;

namespace torraVik.WinApp.Pages;

public partial class CallsPage
{
  /// <summary>
  /// Поиск по сохранённым созвонам в пределах выбранного периода и выбранных говоривших.
  /// </summary>
  private async Task RunSearchAsync(string query, CancellationToken cancellationToken)
  {
    var store = _store.Store;
    if (store == null) return;
    var text = query.Trim();
    // The period becomes a start range relative to the current local time from the injected time
    // provider, so the same choice gives different bounds on different days.
    var (from, before) = PeriodFilter.Range(_period, _timeProvider.GetLocalNow());
    SearchResults found;
    try
    {
      // The store returns at most 200 results, and its TotalSessions and TotalHits are logged next
      // to the number of hits actually shown.
      found = await store.SearchAsync(
        new SearchRequest(text) { Limit = 200, StartedFrom = from, StartedBefore = before, SpeakerNames = ParticipantVariants },
        cancellationToken);
    }
    catch (ArgumentException)
    {
      // Слишком длинный запрос: вместо результатов — сообщение.
      if (!cancellationToken.IsCancellationRequested) ShowSearchMessage(AppResources.Calls_SearchTooLong);
      return;
    }
    // A cancelled search leaves the page as it is, so a late result cannot replace what a later
    // call displays.
    if (cancellationToken.IsCancellationRequested) return;
    if (found.Terms.Count == 0)
    {
      // Из запроса не осталось слов для сравнения: вместо поиска — обычный список.
      HideSearch();
      await ReloadListAsync();
      return;
    }
    var view = SearchView.Build(text, found, System.Globalization.CultureInfo.CurrentUICulture);
    _logger.LogInformation("Поиск: созвонов {Sessions}, совпадений {Hits}, показано {Shown}",
      found.TotalSessions, found.TotalHits, view.Sessions.Sum(session => session.Hits.Count));
    if (view.EmptyText != null)
    {
      ShowSearchMessage(view.EmptyText);
      return;
    }
    // Every other state of the content area is hidden first, so only one of the list, hint,
    // message or results is visible at a time.
    CallList.IsVisible = false;
    EmptyHintLabel.IsVisible = false;
    NothingFoundLabel.IsVisible = false;
    SearchPanel.IsVisible = true;
    SearchSummaryLabel.Text = view.Summary;
    SearchTruncatedLabel.Text = view.TruncatedNote ?? string.Empty;
    SearchTruncatedLabel.IsVisible = view.TruncatedNote != null;
    // Each session becomes one SearchGroup, and assigning a new list replaces the previous results
    // as a whole.
    SearchResultList.ItemsSource = view.Sessions.Select(session => new SearchGroup(session)).ToList();
  }

  /// <summary>Сообщение вместо результатов поиска: прежний список за результат не выдаётся.</summary>
  private void ShowSearchMessage(string text)
  {
    CallList.IsVisible = false;
    EmptyHintLabel.IsVisible = false;
    SearchPanel.IsVisible = false;
    NothingFoundLabel.Text = text;
    NothingFoundLabel.IsVisible = true;
  }

  /// <summary>Прячет панель поиска и не держит хвост результатов.</summary>
  private void HideSearch()
  {
    SearchPanel.IsVisible = false;
    NothingFoundLabel.IsVisible = false;
    SearchResultList.ItemsSource = null;
  }
}
