// FACEIT or PUBG statistics from /api/gaming (the page names its provider in data-provider): the
// cloud fetches them for the nickname set in the studio.
const provider = document.body.dataset.provider, title = provider === 'faceit' ? 'FACEIT' : 'PUBG';
const fields = provider === 'faceit'
  ? [['elo', 'ELO'], ['level', 'Уровень'], ['matches', 'Матчи'], ['win_rate', 'Победы, %'], ['kd', 'K/D'], ['headshots', 'HS, %']]
  : [['matches', 'Матчи'], ['wins', 'Победы'], ['kills', 'Убийства'], ['kd', 'K/D'], ['adr', 'ADR'], ['top10_rate', 'Топ-10, %']];
const notes = { unconfigured: 'Укажите никнейм в студии.', cloud_required: 'Статистика приходит через облако: подключите его в приложении.', not_checked: 'Ждём первую проверку.', player_not_found: 'Игрок не найден.', rate_limited: 'Слишком частые запросы, повторим позже.', provider_unavailable: 'Сервис статистики недоступен.' };
async function load() {
  const data = await (await fetch('/api/gaming')).json();
  const state = data[provider] || {}, config = (data.config || {})[provider] || {};
  document.getElementById('box').style.borderLeftColor = config.accent || '#dc2626';
  document.getElementById('head').textContent = title + ' · ' + (config.nickname || '—');
  const stats = state.data ? fields.filter(([key]) => state.data[key] != null).map(([key, label]) => {
    const cell = document.createElement('div'); cell.className = 'stat';
    const value = document.createElement('b'); value.textContent = Math.round(state.data[key] * 100) / 100;
    const name = document.createElement('span'); name.textContent = label;
    cell.append(value, name); return cell;
  }) : [];
  document.getElementById('stats').replaceChildren(...stats);
  document.getElementById('note').textContent = state.status === 'stale' ? 'Данные устарели.' : stats.length ? '' : (notes[state.reason] || notes[state.status] || 'Статистика пока недоступна.');
}
(async function loop() { for (;;) { try { await load(); } catch { } await new Promise(r => setTimeout(r, 15000)); } })();
