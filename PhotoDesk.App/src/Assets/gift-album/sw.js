// Альбом без сети: при установке кэшируются страница, album.json, обложка и все миниатюры,
// большие фото — по мере просмотра. Имя файла — как в index.html (GiftAlbumSite.FileName).
// У каждого альбома на сайте своя папка, поэтому и кэш свой — по адресу папки.
const CACHE = 'gift-album:' + self.registration.scope;
const file = n => n + '.jpg';

self.addEventListener('install', event => {
  event.waitUntil((async () => {
    const cache = await caches.open(CACHE);
    await cache.addAll(['./', 'index.html', 'album.json', 'manifest.webmanifest', 'cover.jpg']);
    const album = await (await cache.match('album.json')).json();
    await cache.addAll((album.photos || []).map(p => 't/' + file(p.n)));
    await self.skipWaiting();
  })());
});

self.addEventListener('activate', event => event.waitUntil(self.clients.claim()));

// Фото и миниатюры не меняются — сначала из кэша; страница и album.json — сначала из сети,
// а без сети из кэша.
self.addEventListener('fetch', event => {
  const request = event.request;
  if (request.method !== 'GET' || !request.url.startsWith(self.registration.scope)) return;
  const image = /\.jpg$/.test(new URL(request.url).pathname);
  event.respondWith((async () => {
    const cache = await caches.open(CACHE);
    if (image) {
      const cached = await cache.match(request);
      if (cached) return cached;
    }
    try {
      const response = await fetch(request);
      if (response.ok) cache.put(request, response.clone());
      return response;
    } catch (error) {
      const cached = await cache.match(request, { ignoreSearch: true });
      if (cached) return cached;
      throw error;
    }
  })());
});
