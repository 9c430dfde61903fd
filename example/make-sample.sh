#!/usr/bin/env bash
# Makes the example's sample library in FOLDER: small videos (black frames, silent English audio, one
# with an embedded English subtitle track) made with ffmpeg, and library.json. Its movie and series
# are those of stubs/Services/sample (IMDb tt0000001, tt0000002).
set -euo pipefail
folder=${1:?usage: make-sample.sh FOLDER}
mkdir -p "$folder"
cd "$folder"
for i in $(seq 0 7); do
  printf '%d\n00:00:%02d,000 --> 00:00:%02d,500\nLine %d\n\n' $((i + 1)) $((i * 5 + 5)) $((i * 5 + 6)) $((i + 1))
done > embedded.srt
video() {
  ffmpeg -v error -y -f lavfi -i color=c=black:s=32x32:r=1:d=60 -f lavfi -i anullsrc=r=8000:cl=mono:d=60 "$@"
}
video -i embedded.srt -map 0:v -map 1:a -map 2:s -c:v libx264 -c:a aac -c:s srt -metadata:s:a:0 language=eng \
  -metadata:s:s:0 language=eng -shortest Sample.Movie.2020.1080p.BluRay.x264-GRP.mkv
for e in 1 2; do
  video -map 0:v -map 1:a -c:v libx264 -c:a aac -metadata:s:a:0 language=eng -shortest "Sample.Show.S01E0$e.720p.HDTV.x264-GRP.mkv"
done
cat > library.json <<'JSON'
{"items": [
  {"id": "6b1d2c1e-0000-4000-8000-000000000001", "type": "Movie", "name": "Sample Movie", "year": 2020,
   "imdb": "tt0000001", "tmdb": "1001", "path": "Sample.Movie.2020.1080p.BluRay.x264-GRP.mkv", "dateCreated": "2026-12-01T10:00:00Z"},
  {"id": "6b1d2c1e-0000-4000-8000-000000000002", "type": "Series", "name": "Sample Show", "imdb": "tt0000002", "tmdb": "2002"},
  {"id": "6b1d2c1e-0000-4000-8000-000000000003", "type": "Episode", "name": "Pilot", "series": "6b1d2c1e-0000-4000-8000-000000000002",
   "season": 1, "episode": 1, "path": "Sample.Show.S01E01.720p.HDTV.x264-GRP.mkv", "dateCreated": "2026-12-02T10:00:00Z"},
  {"id": "6b1d2c1e-0000-4000-8000-000000000004", "type": "Episode", "name": "Second", "series": "6b1d2c1e-0000-4000-8000-000000000002",
   "season": 1, "episode": 2, "path": "Sample.Show.S01E02.720p.HDTV.x264-GRP.mkv", "dateCreated": "2026-12-03T10:00:00Z"}
]}
JSON
echo "sample library in $folder"
